// Stand-in for the ModernUI.WPF control library: its string resources (the dialog button
// captions). The private static resourceManager field is the one a program may replace by
// reflection to give the library its own texts.
using System.Resources;

namespace FirstFloor.ModernUI
{
    /// <summary>
    /// The library's texts. Each comes from the resource manager when one is set, else the
    /// library's own English caption is used.
    /// </summary>
    public class Resources
    {
        private static ResourceManager resourceManager;

        internal Resources()
        {
        }

        public static string Ok
        {
            get { return GetString("Ok", "ok"); }
        }

        public static string Cancel
        {
            get { return GetString("Cancel", "cancel"); }
        }

        public static string Yes
        {
            get { return GetString("Yes", "yes"); }
        }

        public static string No
        {
            get { return GetString("No", "no"); }
        }

        public static string Close
        {
            get { return GetString("Close", "close"); }
        }

        private static string GetString(string name, string libraryText)
        {
            var manager = resourceManager;
            return (manager == null ? null : manager.GetString(name)) ?? libraryText;
        }
    }
}
