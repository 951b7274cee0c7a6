/*
 * Shows a busy indicator window on a chosen screen and closes it again after about five seconds.
 * Show creates the window on the UI dispatcher and then starts a background task that waits and
 * sends the close back to the dispatcher. Both closures share the producerView local.
 */
using Camera.Common;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Camera.UI.View;
using log4net;
using Screen = System.Windows.Forms.Screen;

namespace Camera.UI
{
    /// <summary>
    /// Represent busy indicator of applications.
    /// </summary>
    class BusyIndicatorProducer : IBusyIndicatorProducer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BusyIndicatorProducer));

        /// <summary>
        /// Shows busy indicator on screen's center.
        /// </summary>
        /// <param name="screenNum"></param>
        public void Show(int screenNum)
        {
            BusyIndicatorProducerView producerView = null;
            var allScreens = Screen.AllScreens;

            // warn if allScreens not cover screen num
            if (allScreens.Length <= screenNum)
            {
                Log.Warn($@"Incorrect screen number: {screenNum}, screens count: {allScreens.Length}");
            }

            // Invoke blocks the caller until the window is shown or five seconds pass. If it times
            // out, producerView can stay null, and the close task checks for that.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, TimeSpan.FromSeconds(5), new Action(() =>
            {
                producerView = new BusyIndicatorProducerView();
                // With one screen or an out-of-range number, the window keeps its default
                // position. The earlier warning is only logged.
                if (allScreens.Length > 1 && allScreens.Length > screenNum)
                {
                    var screen = allScreens[screenNum];

                    double dpiY;
                    double dpiX;
                    // GetDpi fills dpiY first and dpiX second. Each value divides the matching
                    // working-area edge below.
                    Utils.GetDpi(out dpiY, out dpiX);

                    producerView.Top = screen.WorkingArea.Top/dpiY;
                    producerView.Left = screen.WorkingArea.Left/dpiX;
                }

                producerView.Show();
            }));

            Action closeAction = () =>
            {
                // This wait runs on a thread-pool thread, so Show does not block beyond the
                // initial Invoke.
                Task.Delay(TimeSpan.FromSeconds(5)).Wait();
                if (producerView == null)
                {
                    Log.Warn($@"Busy indicator was not shown on screen: {screenNum}");
                    return;
                }
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    if (producerView != null)
                        producerView.Close();
                }));
            };
            Task.Run(closeAction);
        }
    }
}
