/*
 * Exception type with the three usual constructors (none, message, message plus inner exception),
 * each passing its arguments straight to Exception.
 */
using System;

namespace Camera.GstLiveStreamerAndEncoder
{
  public class CantLoadRtspServerException : Exception
  {
    public CantLoadRtspServerException()
    {
    }

    public CantLoadRtspServerException(string message)
        : base(message)
    {
    }

    public CantLoadRtspServerException(string message, Exception inner)
        : base(message, inner)
    {
    }
  }
}
