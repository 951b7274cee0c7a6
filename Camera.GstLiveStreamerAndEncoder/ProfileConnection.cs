/*
 * Immutable pair of a client IP string and port, set once by the constructor and exposed
 * read-only, with no validation of either.
 */
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder
{
  internal class ProfileConnection : IProfileConnection
  {
    public ProfileConnection(string clientIp, int clientPort)
    {
      this.ClientIp = clientIp;
      this.ClientPort = clientPort;
    }

    public string ClientIp { get; }

    public int ClientPort { get; }
  }
}
