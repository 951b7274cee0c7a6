using System;

namespace Camera.UI.ViewModel
{
    /// <summary>
    /// The program's pages a user may open.
    /// </summary>
    [Flags]
    internal enum AppPage
    {
        None = 0,
        Settings = 1
    }
}
