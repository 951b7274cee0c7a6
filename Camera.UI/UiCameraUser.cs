/*
 * Editable, bindable copy of a `CameraUser`, so the UI can change a user's name, password, level
 * and fixed flag. Each setter raises `PropertyChanged`. `ToCameraUser` turns the edited values
 * back into a `CameraUser`.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Camera.Common;
using Camera.Common.Annotations;

namespace Camera.UI
{
    public class UiCameraUser : INotifyPropertyChanged
    {
        bool isFixed;
        string password;
        CameraUserLevel userLevel;
        string username;

        /// <summary>
        /// Leaves both strings null, `IsFixed` false and `UserLevel` at its enum default.
        /// </summary>
        public UiCameraUser()
        {
        }

        public UiCameraUser(CameraUser cameraUser)
        {
            Username = cameraUser.Username;
            Password = cameraUser.Password;
            UserLevel = cameraUser.UserLevel;
            IsFixed = cameraUser.IsFixed;
        }

        public bool IsFixed
        {
            get { return isFixed; }
            set
            {
                // Each setter returns early on an equal value, so bindings see no event for no-op
                // assignments; the string setters compare with ordinal `==`.
                if (value == isFixed)
                    return;

                isFixed = value;
                OnPropertyChanged();
            }
        }

        public string Password
        {
            get { return password; }
            set
            {
                if (value == password)
                    return;

                password = value;
                OnPropertyChanged();
            }
        }

        public CameraUserLevel UserLevel
        {
            get { return userLevel; }
            set
            {
                if (value == userLevel)
                    return;

                userLevel = value;
                OnPropertyChanged();
            }
        }

        public string Username
        {
            get { return username; }
            set
            {
                if (value == username)
                    return;

                username = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Builds a new `CameraUser` from the current values; it is made from those values, so
        /// later edits to this copy do not change it.
        /// </summary>
        public CameraUser ToCameraUser()
        {
            return new CameraUser(Username, Password, UserLevel, IsFixed);
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
