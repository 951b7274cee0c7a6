/*
 * Declares the WCF REST contract for activating through a proxy. RegisterLicenseRequest stores a
 * ProxyLicenseRequest and returns a string id. GetUnassignedRequests lists the stored requests,
 * AssignLicenseToRequest attaches a license to one, and GetActivatedLicense fetches it by that id.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Shared
{
    [ServiceContract]
    public interface IProxyActivationService
    {
        [OperationContract, WebInvoke(UriTemplate = "RegisterLicenseRequest", Method="POST")]
        string RegisterLicenseRequest(ProxyLicenseRequest request);

        /// <summary>
        /// The license is read from the POST body and requestId from the query string.
        /// </summary>
        [OperationContract, WebInvoke(UriTemplate = "AssignLicenseToRequest?requestId={requestId}", Method="POST")]
        bool AssignLicenseToRequest(LicenseInformation license, string requestId);

        [OperationContract, WebGet(UriTemplate = "GetUnassignedRequests")]
        RegisteredActivationRequest[] GetUnassignedRequests();

        [OperationContract, WebGet(UriTemplate = "GetActivatedLicense?requestId={requestId}")]
        LicenseInformationWithTrustedDateTime GetActivatedLicense(string requestId);
    }
}
