using System;
using System.Timers;
using Camera.Common;

namespace Camera.UI
{
    /// <summary>
    /// Represent camera event, with it's own state, named ON/OFF. When event was not raised for more, than 3 seconds,
    /// it will be switched in off state automatically and <see cref="IsEventRaisedChanged"/> will be raised.
    /// </summary>
    internal class CameraEventHolder : DisposableBase
    {
        /// <summary>
        /// A raised event turns OFF once this long passes with no further RaiseEvent call.
        /// </summary>
        private static TimeSpan delayOffEventTimeSpan = TimeSpan.FromSeconds(3);
        /// <summary>
        /// A continuous run of raises longer than this is split by a short OFF/ON toggle so
        /// listeners see a fresh ON.
        /// </summary>
        private static TimeSpan maxKeepOnEventTimeSpan = TimeSpan.FromSeconds(20);

        private bool isEventRaised;
        private Timer offTimer;
        private DateTime eventOnTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="CameraEventHolder"/> class.
        /// </summary>
        /// <param name="mediaSource">Camera aka media source.</param>
        /// <param name="cameraEvent">Camera event.</param>
        public CameraEventHolder(IMediaSource mediaSource, CameraEventType cameraEvent)
        {
            MediaSource = mediaSource;
            CameraEvent = cameraEvent;
        }

        /// <summary>
        /// Gets the camera aka media source.
        /// </summary>
        public IMediaSource MediaSource { get; }

        /// <summary>
        /// Gets the Camera event.
        /// </summary>
        public CameraEventType CameraEvent { get; }

        /// <summary>
        /// Gets or sets value indicating whether camera event is in ON state.
        /// </summary>
        // ReSharper disable UnusedAutoPropertyAccessor.Global
        public bool IsEventRaised
        {
            get { return isEventRaised; }
            set
            {
                // Setting the same value raises no notification, so listeners only see real
                // transitions.
                if (isEventRaised == value)
                {
                    return;
                }
                isEventRaised = value;
                OnIsEventRaisedChanged();
            }
        }
        // ReSharper restore UnusedAutoPropertyAccessor.Global

        /// <summary>
        /// Occurs when value of property <see cref="IsEventRaised"/> is changed.
        /// </summary>
        public event EventHandler IsEventRaisedChanged;

        /// <summary>
        /// Raises event and resets <see cref="delayOffEventTimeSpan"/>. In case if event was OFF, it will be switched in ON state (<see cref="IsEventRaised"/> will
        /// be set to true). If <see cref="delayOffEventTimeSpan"/> is consumed without another call to <see cref="RaiseEvent"/>, event will switch to OFF.
        /// If event was kept in ON state longer than <see cref="maxKeepOnEventTimeSpan"/>, it is switched OFF and ON again.
        /// </summary>
        public void RaiseEvent()
        {
            // eventOnTime marks the start of the current ON period and is set only on the OFF to
            // ON transition.
            if (!IsEventRaised)
            {
                eventOnTime = DateTime.Now;
                IsEventRaised = true;
            }

            // Each call drops the old timer so the 3-second countdown starts over from this call.
            DisposeTimer();
            // Restart the event when it was kept in ON state for too long.
            if (DateTime.Now - eventOnTime > maxKeepOnEventTimeSpan)
            {
                IsEventRaised = false;
                IsEventRaised = true;
                eventOnTime = DateTime.Now;
            }
            // Timer fires on a pool thread, so IsEventRaisedChanged may be raised off the caller's
            // thread.
            offTimer = new Timer(delayOffEventTimeSpan.TotalMilliseconds);
            offTimer.Elapsed += OffTimerElapsed;
            offTimer.Start();
        }

        private void OffTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Disposed before switching OFF so the elapsed timer does not fire again;
            // System.Timers.Timer repeats by default.
            DisposeTimer();
            IsEventRaised = false;
        }

        private void DisposeTimer()
        {
            if (offTimer != null)
            {
                // The handler is detached first so a pending tick on a disposed timer cannot reach
                // OffTimerElapsed.
                offTimer.Elapsed -= OffTimerElapsed;
                offTimer.Stop();
                offTimer.Dispose();
                offTimer = null;
            }
        }

        /// <summary>
        /// Disposes <see cref="Timer"/> that was used to switch camera event from ON to OFF state.
        /// </summary>
        /// <param name="disposing"><see langword="true"/> to release resources; <see langword="false"/> to ignore this call.</param>
        protected override void Dispose(bool disposing)
        {
            // The timer is disposed regardless of disposing, since releasing it is all this class
            // has to clean up.
            DisposeTimer();
        }

        protected virtual void OnIsEventRaisedChanged()
        {
            IsEventRaisedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
