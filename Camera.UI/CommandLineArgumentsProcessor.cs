using System;
using System.Linq;
using Camera.Common;
using log4net;

namespace Camera.UI
{
    /// <summary>
    /// Handles the program's command-line arguments before the main window is created. An action
    /// that is handled in full ends the program (processed); without arguments the program starts.
    /// </summary>
    internal static class CommandLineArgumentsProcessor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CommandLineArgumentsProcessor));

        /// <summary>
        /// Resets the settings to the theme's defaults and forgets the reserved ports (the licence
        /// stays), then ends the program.
        /// </summary>
        internal const string ResetArgument = "/reset";

        public static void ProcessCommandLineArg(IFactory factory, out bool processed)
        {
            ProcessCommandLineArg(factory, Environment.GetCommandLineArgs().Skip(1).ToArray(), out processed);
        }

        internal static void ProcessCommandLineArg(IFactory factory, string[] args, out bool processed)
        {
            processed = false;
            if (args == null || args.Length == 0)
                return;

            if (args.Any(arg => arg.IsEqual(ResetArgument)))
            {
                Log.Info("Resetting the settings to their defaults (command line).");
                var settings = factory.Resolve<ICameraSettings>() as Settings1;
                if (settings != null)
                    settings.ResetToDefaults();
                factory.Resolve<IPortReservationService>().DeleteRegistryForReset();
                processed = true;
                return;
            }

            Log.Warn("Unknown command-line arguments are ignored: " + string.Join(" ", args));
        }
    }
}
