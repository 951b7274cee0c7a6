using System.ComponentModel;

namespace Camera.OnvifProtocol.Communication.Events
{
    public abstract class BaseState : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Token { get; private set; }

        protected BaseState(string token)
        {
            Token = token;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
