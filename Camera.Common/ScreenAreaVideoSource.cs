using System.Runtime.Serialization;

namespace Camera.Common
{
    /// <summary>
    /// A rectangle of a screen: XCoord/YCoord is its top-left corner on the screen and the default
    /// video mode its size.
    /// </summary>
    [KnownType(typeof(ScreenAreaVideoSource))]
    [DataContract]
    public sealed class ScreenAreaVideoSource : ScreenVideoSource
    {
        /// <param name="screenName">The name of the screen the area lies on; the GDI name when none is given.</param>
        public ScreenAreaVideoSource(string name, string screenName, int sourceNumber, int xCoord, int yCoord,
            VideoModeEx defaultVideoMode, string gdiName, int? slotNumber)
            : base(name, sourceNumber, null, defaultVideoMode, new[] { defaultVideoMode }, gdiName, slotNumber)
        {
            ScreenName = screenName;
            XCoord = xCoord;
            YCoord = yCoord;
        }

        [DataMember]
        public string ScreenName { get; private set; }

        [DataMember]
        public int XCoord { get; private set; }

        [DataMember]
        public int YCoord { get; private set; }

        /// <summary>
        /// An area without a stored GDI name captures its screen's.
        /// </summary>
        protected override string DefaultGdiName
        {
            get { return ScreenName; }
        }

        public override VideoDeviceType DeviceType
        {
            get { return VideoDeviceType.ScreenArea; }
        }
    }
}
