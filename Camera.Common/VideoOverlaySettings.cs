/*
 * Holds the overlay switches and texts as data-contract members that raise PropertyChanged only on
 * a real change, so a bound view can follow them. Each setter compares the new value with the
 * stored one and returns early on a match, so writing back the same value raises no event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Camera.Common.Annotations;

namespace Camera.Common
{
    /// <summary>
    /// What is drawn over the video: the mouse cursor, a timestamp and a custom text, in
    /// OverlayColor (an HTML colour such as "#FFFFFFFF" or "White").
    /// </summary>
    [DataContract]
    public class VideoOverlaySettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields: the switches start false and the strings null until they are set or
        /// deserialized.
        /// </summary>
        private bool isEnabled;
        private bool isCursor;
        private bool isTimestamp;
        private bool isCustomText;
        private string customText;
        private string overlayColor;

        [DataMember]
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (value == isEnabled)
                    return;
                isEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Read by the screen capture builder rather than the overlay elements: the capture element
        /// draws the cursor itself.
        /// </summary>
        [DataMember]
        public bool IsCursor
        {
            get { return isCursor; }
            set
            {
                if (value == isCursor)
                    return;
                isCursor = value;
                OnPropertyChanged();
            }
        }

        [DataMember]
        public bool IsTimestamp
        {
            get { return isTimestamp; }
            set
            {
                if (value == isTimestamp)
                    return;
                isTimestamp = value;
                OnPropertyChanged();
            }
        }

        [DataMember]
        public bool IsCustomText
        {
            get { return isCustomText; }
            set
            {
                if (value == isCustomText)
                    return;
                isCustomText = value;
                OnPropertyChanged();
            }
        }

        [DataMember]
        public string CustomText
        {
            get { return customText; }
            set
            {
                // String == compares by value and ordinal, so setting an equal text, or null over
                // null, raises nothing.
                if (value == customText)
                    return;
                customText = value;
                OnPropertyChanged();
            }
        }

        [DataMember]
        public string OverlayColor
        {
            get { return overlayColor; }
            set
            {
                if (value == overlayColor)
                    return;
                overlayColor = value;
                OnPropertyChanged();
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
