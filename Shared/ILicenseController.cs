/*
 * Declares the WCF REST contract for the licensing service: license activation, trusted time,
 * license issue and registration, subscriptions and their seats, and two network checks. Each
 * WebGet operation takes all of its arguments as strings from the query string in its UriTemplate.
 * Each WebInvoke operation is a POST that reads one request object, or an array, from the body.
 * The interface holds no state and requires no call order; it fixes only the routes, parameters
 * and return types.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Shared
{
    [ServiceContract]
    public interface ILicenseController
    {
        /// <summary>
        /// Each placeholder in the template binds to the parameter with the same name, so renaming
        /// a parameter without also changing the template breaks the route.
        /// </summary>
        [OperationContract, WebGet(UriTemplate = "Activate?supplierCode={supplierCode}&licenseSerial={licenseSerial}&licenseSign={licenseSign}&deviceId={deviceId}&setupId={setupId}")]
        ActivationData ActivateLicense(string supplierCode, string licenseSerial, string licenseSign, string deviceId, string setupId);

        /// <summary>
        /// Same activation as above with an extra clientId query value; the path segment differs,
        /// so this is a separate route.
        /// </summary>
        [OperationContract, WebGet(UriTemplate = "ActivateWithClient?supplierCode={supplierCode}&licenseSerial={licenseSerial}&licenseSign={licenseSign}&deviceId={deviceId}&setupId={setupId}&clientId={clientId}")]
        ActivationData ActivateLicenseWithClient(string supplierCode, string licenseSerial, string licenseSign, string deviceId, string setupId, string clientId);

        /// <summary>
        /// Adds osCode on top of clientId. The three GET activation routes differ only in which
        /// extra query values they carry.
        /// </summary>
        [OperationContract, WebGet(UriTemplate = "ActivateWithClientAndOs?supplierCode={supplierCode}&licenseSerial={licenseSerial}&licenseSign={licenseSign}&deviceId={deviceId}&setupId={setupId}&clientId={clientId}&osCode={osCode}")]
        ActivationData ActivateLicenseWithClientAndOs(string supplierCode, string licenseSerial, string licenseSign, string deviceId, string setupId, string clientId, string osCode);

        /// <summary>
        /// POST form of activation, where the arguments arrive in an ActivateLicenseRequest body
        /// instead of the query string.
        /// </summary>
        [OperationContract, WebInvoke(UriTemplate="ActivateLicensePost", Method="POST")]
        ActivationData ActivateLicensePost(ActivateLicenseRequest request);

        /// <summary>
        /// Returns a TrustedDateTime, a SignedData, so the serialized reply carries a Signature
        /// along with the time and serial.
        /// </summary>
        [OperationContract, WebGet(UriTemplate = "GetDateTime?supplierCode={supplierCode}&licenseSerial={licenseSerial}&licenseSign={licenseSign}")]
        TrustedDateTime GetCurrentDateTime(string supplierCode, string licenseSerial, string licenseSign);

        [OperationContract, WebGet(UriTemplate = "GetDateTimeWithClient?supplierCode={supplierCode}&licenseSerial={licenseSerial}&licenseSign={licenseSign}&clientId={clientId}")]
        TrustedDateTime GetCurrentDateTimeWithClient(string supplierCode, string licenseSerial, string licenseSign, string clientId);

        [OperationContract, WebInvoke(UriTemplate="RequestNewLicense", Method="POST")]
        LicenseInformation RequestNewLicense(LicenseRequest request);

        [OperationContract, WebInvoke(UriTemplate="RegisterLicense", Method="POST")]
        bool RegisterLicense(LicenseInformation license);

        /// <summary>
        /// Reports one bool for the whole array, not one result per license.
        /// </summary>
        [OperationContract, WebInvoke(UriTemplate="RegisterLicenseBulk", Method="POST")]
        bool RegisterLicenseBulk(LicenseInformation[] licenses);

        [OperationContract, WebInvoke(UriTemplate="RequestNewLicenseBulk", Method="POST")]
        LicenseInformation[] RequestNewLicenseBulk(LicenseRequestBulk request);

        [OperationContract, WebInvoke(UriTemplate = "ClientKeepAlive", Method = "POST")]
        ClientKeepAliveResponse ClientKeepAlive(ClientKeepAliveRequest keepAliveRequest);

        [OperationContract, WebInvoke(UriTemplate = "CreateSubscription", Method = "POST")]
        SubscriptionInformation CreateSubscription(SubscriptionCreateRequest request);

        [OperationContract, WebInvoke(UriTemplate = "GetSubscription", Method = "POST")]
        SubscriptionInformation GetSubscription(SubscriptionRequest request);

        [OperationContract, WebInvoke(UriTemplate = "UpdateSubscription", Method = "POST")]
        bool UpdateSubscription(SubscriptionUpdateRequest request);

        [OperationContract, WebInvoke(UriTemplate = "GetSubscriptionSeats", Method = "POST")]
        WebSubscriptionSeat[] GetSubscriptionSeats(SubscriptionRequest request);

        /// <summary>
        /// Reserve and release take the same SubscriptionSeatRequest. Release returns void, so the
        /// caller learns only whether the call completed or faulted.
        /// </summary>
        [OperationContract, WebInvoke(UriTemplate = "ReserveSubscriptionSeat", Method = "POST")]
        AssignedSeat ReserveSubscriptionSeat(SubscriptionSeatRequest request);

        [OperationContract, WebInvoke(UriTemplate = "ReleaseSubscriptionSeat", Method = "POST")]
        void ReleaseSubscriptionSeat(SubscriptionSeatRequest request);

        /// <summary>
        /// The route is GetMyIp but the method is CheckMyIp; the URL must use the template name.
        /// </summary>
        [OperationContract, WebInvoke(UriTemplate = "GetMyIp", Method = "POST")]
        string CheckMyIp(CheckMyIpRequest request);

        [OperationContract, WebInvoke(UriTemplate = "CheckTcpPortOpen", Method = "POST")]
        bool CheckTcpPortOpen(CheckTcpPortOpenRequest request);
    }
}
