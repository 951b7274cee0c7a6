namespace Camera.OnvifProtocol.Communication
{
    /// <summary>
    /// The UsernameToken of a WS-Security header as a client sent it.
    /// </summary>
    internal class UsernameToken
    {
        public string UserName { get; set; }

        /// <summary>
        /// The Base64 password digest.
        /// </summary>
        public string Password { get; set; }

        public byte[] Nonce { get; set; }

        /// <summary>
        /// The Created time exactly as sent, since the digest is taken over its text.
        /// </summary>
        public string Created { get; set; }
    }
}
