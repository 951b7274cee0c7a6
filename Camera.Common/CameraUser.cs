using System.Runtime.Serialization;

namespace Camera.Common
{
    /// <summary>
    /// An ONVIF user account. Two accounts are equal when their user names are (ignoring case),
    /// since a name identifies one account.
    /// </summary>
    [DataContract]
    public sealed class CameraUser
    {
        public CameraUser(string username, string password, CameraUserLevel userLevel, bool isFixed)
        {
            Username = username;
            Password = password;
            UserLevel = userLevel;
            IsFixed = isFixed;
        }

        [DataMember]
        public string Username { get; private set; }

        [DataMember]
        public string Password { get; private set; }

        [DataMember]
        public CameraUserLevel UserLevel { get; private set; }

        /// <summary>
        /// A fixed account cannot be deleted.
        /// </summary>
        [DataMember]
        public bool IsFixed { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as CameraUser;
            return other != null && Extensions.IsEqual(Username, other.Username);
        }

        public override int GetHashCode()
        {
            return Username == null ? 0 : Username.ToUpperInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return Username;
        }
    }
}
