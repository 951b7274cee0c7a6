using System;
using System.Runtime.Serialization;

namespace Camera.Common
{
    /// <summary>
    /// An application window to capture, and how to find it again on the next launch. The handle
    /// and the live flags belong to the running window and are not stored.
    /// </summary>
    [DataContract]
    public sealed class AppWindowInfo
    {
        public AppWindowInfo(IntPtr hWnd, string windowTitle, string processName, string className,
            bool isDisabled = false, bool isOwnedByVisibleWindow = false)
        {
            HWnd = hWnd;
            WindowTitle = windowTitle;
            ProcessName = processName;
            ClassName = className;
            IsDisabled = isDisabled;
            IsOwnedByVisibleWindow = isOwnedByVisibleWindow;
        }

        public IntPtr HWnd { get; private set; }

        [DataMember]
        public string WindowTitle { get; private set; }

        [DataMember]
        public string ProcessName { get; private set; }

        [DataMember]
        public string ClassName { get; private set; }

        /// <summary>
        /// How the window is found again: Automatic, by its title or by its program.
        /// </summary>
        [DataMember]
        public WindowTitleMatchMode MatchMode { get; private set; }

        /// <summary>
        /// The text a title is matched against in the title modes.
        /// </summary>
        [DataMember]
        public string WindowTitleMatchText { get; private set; }

        public bool IsDisabled { get; private set; }

        public bool IsOwnedByVisibleWindow { get; private set; }

        /// <summary>
        /// A copy of this window with the given match settings.
        /// </summary>
        public AppWindowInfo WithMatchSettings(WindowTitleMatchMode matchMode, string windowTitleMatchText)
        {
            var copy = (AppWindowInfo)MemberwiseClone();
            copy.MatchMode = matchMode;
            copy.WindowTitleMatchText = windowTitleMatchText;
            return copy;
        }

        /// <summary>
        /// A copy of this window with the match settings of <paramref name="other"/>; with no other,
        /// a copy of this one.
        /// </summary>
        public AppWindowInfo WithMatchSettingsOf(AppWindowInfo other)
        {
            return other == null
                ? WithMatchSettings(MatchMode, WindowTitleMatchText)
                : WithMatchSettings(other.MatchMode, other.WindowTitleMatchText);
        }

        public override string ToString()
        {
            return WindowTitle;
        }
    }
}
