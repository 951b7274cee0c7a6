/*
 * Forwards snapshot requests unchanged to the media service.
 */
using System.IO;

namespace Camera.OnvifProtocol.Communication
{
    internal partial class DeviceAndMediaServiceCombined : ISnapshotService
    {
        public Stream GetSnapshot() => mediaService.GetSnapshot();
    }
}
