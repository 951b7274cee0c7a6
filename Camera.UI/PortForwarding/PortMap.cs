/*
 * Describes one port mapping as a bindable object: each property setter stores a new value and
 * raises PropertyChanged through OnPropertyChanged. The caller's property name is filled in
 * automatically. LocalPort, RemotePort and MapType take part in data-contract serialization. The
 * name, enabled flag and the UPnP and open status values are excluded, so they come back as
 * defaults after a round trip.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Camera.Common.PortForwarding;
using Camera.UI.Annotations;

namespace Camera.UI.PortForwarding
{
    public class PortMap : INotifyPropertyChanged, IPortMap
    {
        private int localPort;
        private int remotePort;
        private PortMapType mapType;
        private string portName;
        private bool isEnabled;
        private bool? isUpnpOk;
        private bool? isOpen;

        public int LocalPort
        {
            get { return localPort; }
            set
            {
                // The equality guard keeps repeated assignments silent: setting 8080 when the port
                // is already 8080 raises nothing, while changing 80 to 8080 raises one "LocalPort"
                // notification.
                if (value == localPort) return;
                localPort = value;
                OnPropertyChanged();
            }
        }

        public int RemotePort
        {
            get { return remotePort; }
            set
            {
                if (value == remotePort) return;
                remotePort = value;
                OnPropertyChanged();
            }
        }

        public PortMapType MapType
        {
            get { return mapType; }
            set
            {
                if (value == mapType) return;
                mapType = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The attribute keeps this property, and the three below it, out of serialized output.
        /// </summary>
        [IgnoreDataMember]
        public string PortName
        {
            get { return portName; }
            set
            {
                if (value == portName) return;
                portName = value;
                OnPropertyChanged();
            }
        }

        [IgnoreDataMember]
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                OnPropertyChanged();
            }
        }

        [IgnoreDataMember]
        public bool? IsUpnpOk
        {
            get { return isUpnpOk; }
            set
            {
                // For the nullable flags, null equals null, so assigning null twice notifies only
                // once; the three states are true, false and null.
                if (value == isUpnpOk) return;
                isUpnpOk = value;
                OnPropertyChanged();
            }
        }

        [IgnoreDataMember]
        public bool? IsOpen
        {
            get { return isOpen; }
            set
            {
                if (value == isOpen) return;
                isOpen = value;
                OnPropertyChanged();
            }
        }

        public PortMap Clone()
        {
            // MemberwiseClone makes a shallow copy that also copies the event's delegate field, so
            // the clone starts with the same PropertyChanged subscribers as the original.
            return (PortMap) MemberwiseClone();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
