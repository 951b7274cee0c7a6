/*
 * Counts down a given number of seconds, exposing each remaining whole second through a bindable
 * Counter that raises PropertyChanged only when its value actually changes. Cancelling the token
 * ends the countdown early without throwing.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using Camera.UI.Annotations;

namespace Camera.UI
{
    //availeble to data bind
    class DelayWithCountdown : INotifyPropertyChanged
    {
        private int counter;
        public int Counter
        {
            get { return counter; }
            set
            {
                if (value == counter) return;
                counter = value;
                OnPropertyChanged(nameof(Counter));
            }
        }

        public async  Task Delay(int sec, CancellationToken cancellationToken)
        {
            // For sec = 3, Counter shows 3, 2, 1, each held about a second. Zero or negative sec
            // does nothing, and this loop never sets Counter to 0.
            for (int remaining = sec; remaining > 0; remaining--)
            {
                Counter = remaining;
                try
                {
                    await Task.Delay(1000, cancellationToken);
                }
                catch
                {
                    // ignored
                }

                // The cancellation exception is swallowed above, so this check is what stops the
                // loop once cancellation is requested.
                if (cancellationToken.IsCancellationRequested) break;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
