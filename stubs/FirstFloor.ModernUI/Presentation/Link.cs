// Stand-in for the ModernUI.WPF control library: a navigation link (display name and the source
// it leads to), as ModernTab lists them.
using System;
using System.ComponentModel;

namespace FirstFloor.ModernUI.Presentation
{
    /// <summary>
    /// A named link to a content source.
    /// </summary>
    public class Link : INotifyPropertyChanged
    {
        private string displayName;
        private Uri source;

        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayName
        {
            get { return displayName; }
            set
            {
                if (displayName == value)
                    return;
                displayName = value;
                OnPropertyChanged("DisplayName");
            }
        }

        public Uri Source
        {
            get { return source; }
            set
            {
                if (source == value)
                    return;
                source = value;
                OnPropertyChanged("Source");
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
