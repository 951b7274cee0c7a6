using System;

namespace Camera.Common
{
    /// <summary>
    /// How a running profile is encoded. Partial is software and hardware together.
    /// </summary>
    [Flags]
    public enum HwAccelerationType
    {
        None = 0,
        Software = 1,
        Hardware = 2,
        Partial = Software | Hardware,
        /// <summary>
        /// The source's own encoded stream is passed through without encoding.
        /// </summary>
        Direct = 4,
    }
}
