using System;
using System.Collections.Generic;
using System.Linq;
using Camera.Common;

namespace Camera.UI
{
    /// <summary>
    /// Produces the cameras' events (motion) for the ONVIF event service: each media source and
    /// event kind has a <see cref="CameraEventHolder"/> that keeps its ON/OFF state, and every
    /// change of that state is raised as <see cref="NewEvent"/>.
    /// </summary>
    internal class CameraEventsProducer : ICameraEventsProducer
    {
        private readonly object gate = new object();
        private readonly List<CameraEventHolder> holders = new List<CameraEventHolder>();

        public event EventHandler<CameraEventsProducerEventArgs> NewEvent;

        /// <summary>
        /// Raises (or keeps raised) the event of the media source.
        /// </summary>
        public void RaiseEvent(IMediaSource mediaSource, CameraEventType eventType)
        {
            CameraEventHolder holder;
            lock (gate)
            {
                holder = holders.FirstOrDefault(item => item.MediaSource == mediaSource && item.CameraEvent == eventType);
                if (holder == null)
                {
                    holder = new CameraEventHolder(mediaSource, eventType);
                    holder.IsEventRaisedChanged += HolderIsEventRaisedChanged;
                    holders.Add(holder);
                }
            }
            holder.RaiseEvent();
        }

        /// <summary>
        /// Drops every event holder; events still ON are not switched OFF.
        /// </summary>
        public void Stop()
        {
            CameraEventHolder[] stopped;
            lock (gate)
            {
                stopped = holders.ToArray();
                holders.Clear();
            }
            foreach (var holder in stopped)
            {
                holder.IsEventRaisedChanged -= HolderIsEventRaisedChanged;
                holder.Dispose();
            }
        }

        private void HolderIsEventRaisedChanged(object sender, EventArgs e)
        {
            var holder = (CameraEventHolder)sender;
            var handler = NewEvent;
            if (handler != null)
                handler(this, new CameraEventsProducerEventArgs(holder.MediaSource, holder.CameraEvent, holder.IsEventRaised));
        }
    }
}
