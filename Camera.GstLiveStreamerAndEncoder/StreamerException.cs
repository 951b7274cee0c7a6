/*
 * Exception type offering the usual three constructors, each forwarding its message and inner
 * exception unchanged to the Exception base class.
 */
using System;

namespace Camera.GstLiveStreamerAndEncoder
{
  public class StreamerException : Exception
  {
    public StreamerException()
    {
    }

    public StreamerException(string message)
        : base(message)
    {
    }

    public StreamerException(string message, Exception inner)
        : base(message, inner)
    {
    }
  }
}
