namespace Camera.Common
{
    /// <summary>Describes a single connection accepted from client.</summary>
    public interface IProfileConnection
    {
        /// <summary>
        /// Address of the remote peer, kept as a string rather than a parsed address.
        /// </summary>
        string ClientIp         { get; }
        int    ClientPort       { get; }
    }
}
