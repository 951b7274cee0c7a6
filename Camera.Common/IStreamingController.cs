/*
 * Starts and stops streaming per media profile, checks profile support (optionally by resolution),
 * lists live client connections and flushes.
 */
using System.Collections.Generic;

namespace Camera.Common
{
    public interface IStreamingController
    {
        IStreamingConfiguration StreamingConfiguration { get; }

        void Start(IMediaProfile profile);
        void Stop(IMediaProfile profile);

        bool IsProfileSupported(IMediaProfile profile, bool resolutionAwareCheck);

        IList<IProfileConnection> LiveConnections { get; }
        void Flush();
    }
}
