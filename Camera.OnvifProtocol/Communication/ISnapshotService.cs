using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Camera.OnvifProtocol.Communication
{
    /// <summary>
    /// The HTTP snapshot endpoint that GetSnapshotUri points at.
    /// </summary>
    [ServiceContract]
    public interface ISnapshotService
    {
        [OperationContract]
        [WebGet]
        Stream GetSnapshot();
    }
}
