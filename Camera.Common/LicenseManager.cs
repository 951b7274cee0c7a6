/*
 * Maintains the application's license state. It loads the installed license file, checks the
 * supplier and service signatures, the device and setup binding and the expiry, and publishes the
 * result through the signed LicenseStatus property and the LicenseStatusChanged event. Licenses
 * arrive through server activation, file import, subscription seat reservation or a local proxy
 * server; these paths write files and then reload through LoadCurrentLicense, the only code that
 * assigns the status. A one-shot timer renews the trusted date or the seat and re-arms itself,
 * backing off while the server is unreachable. The periodicCheckStartedAt guard keeps that check,
 * RefreshLicense and ReplaceWithActivatedLicense from overlapping, and lockObject covers reloads
 * and event subscription.
 */
using log4net;
using Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace Camera.Common
{
    /// <summary>
    /// Process-wide singleton reached through Instance. Initialize must run once before members
    /// that use settings, setupId or the supplier key holders.
    /// </summary>
    public sealed class LicenseManager : IActivatedLicenseImporter
    {
        /// <summary>
        /// Compared against the server certificate hash in ValidateServerCertificate when the
        /// normal TLS check reports errors.
        /// </summary>
        const string KnownCertThumb = "584b4d2b237cb1f6cbc9df3137b6efce56ae45d7";

        /// <summary>
        /// The private constructor runs on first access to Instance, so the certificate callback
        /// and the exit hook are installed then, not at type load.
        /// </summary>
        static readonly Lazy<LicenseManager> lazy = new Lazy<LicenseManager>(() => new LicenseManager());
        static readonly ILog Log = LogManager.GetLogger(typeof(LicenseManager));

        /// <summary>
        /// Keyed by supplier code. CreateSignatureVerifier rejects a license whose supplier is not
        /// a key. Set once by Initialize, and a non-null value there blocks a second Initialize.
        /// </summary>
        private IDictionary<string, PublicKeysHolder> publicKeysHolders;
        /// <summary>
        /// Signs every LicenseStatus, request and StoredDate written here, and checks the calling
        /// assembly's public key token at the public entry points.
        /// </summary>
        private readonly InternalSignatureProvider internalSignature;
        /// <summary>
        /// Sent in activation, seat and proxy requests, and compared with ActivationData.SetupId by
        /// ValidateActivation.
        /// </summary>
        private string setupId;

        /// <summary>
        /// Backing field for LicenseStatus. Assign only through the property so the status is
        /// signed and the change event is raised.
        /// </summary>
        private LicenseStatus licenseStatus;
        /// <summary>
        /// Verifier for the supplier of the license last loaded or imported. KeepAliveWithServer
        /// checks server responses with it, so it has to match the current license's supplier.
        /// </summary>
        private SignatureVerifier signatureVerifier;

        /// <summary>
        /// Created disabled in Initialize and then used one-shot: every run re-arms it with
        /// RearmTimer. The process exit hook disposes it and sets it to null.
        /// </summary>
        private Timer updateDateTimer;
        /// <summary>
        /// Normal gap between periodic checks: 28,800,000 ms is eight hours.
        /// </summary>
        private const int RenewalPeriodMs = 28800000;
        /// <summary>
        /// Back-off while the server is unreachable: 5, 15, then 30 minutes, after which
        /// RenewalPeriodMs applies again. Index 0 is also the short re-check delay while the guard
        /// is busy, and index 2 is the delay once a check looks stuck.
        /// </summary>
        private static readonly int[] RenewalRetryDelaysMs = { 300000, 900000, 1800000 };
        /// <summary>
        /// Next slot in RenewalRetryDelaysMs. It is capped at the array length and reset to 0 after
        /// a check that did not hit an unreachable server.
        /// </summary>
        private int renewalRetryIndex;

        /// <summary>
        /// Guard for the periodic check. 0 means free. Any other value is the Stopwatch timestamp
        /// taken when the holder acquired it, and the holder resets it to 0. GuardStampNow never
        /// returns 0, so a taken guard can't look free.
        /// </summary>
        private long periodicCheckStartedAt;

        /// <summary>
        /// A guard held longer than this is logged as stuck. The timer then waits 30 minutes
        /// instead of 5, and it still does not take the guard over.
        /// </summary>
        private static readonly TimeSpan WedgedCheckThreshold = TimeSpan.FromMinutes(15);
        /// <summary>
        /// RefreshLicense gives up after waiting this long for the guard.
        /// </summary>
        private static readonly TimeSpan RefreshWaitTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// ReplaceWithActivatedLicense throws TimeoutException after waiting this long for the
        /// guard.
        /// </summary>
        private static readonly TimeSpan ReplaceWaitTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Total tries in GetDeviceIdWithRetry, including the first.
        /// </summary>
        private const int DeviceIdAttempts = 5;
        private static readonly TimeSpan DeviceIdRetryDelay = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Held by LoadCurrentLicense and by SubscribeLicenseStatusChanged. Every LicenseStatus
        /// assignment happens inside LoadCurrentLicense, so a subscriber's initial value and its
        /// handler registration cannot straddle a reload.
        /// </summary>
        private object lockObject = new object();

        private bool isInitialized = false;
        /// <summary>
        /// While true, OnLicenseStatusChanged raises nothing. It is volatile because the timer
        /// thread reads it while ReplaceWithActivatedLicense sets it on another thread.
        /// </summary>
        private volatile bool holdStatusChanged;
        private ICameraSettings settings;

        /// <summary>
        /// Loads the license without throwing. Load errors are not logged in subscription mode. The
        /// timer's first run is armed 500 ms after the load. A second call throws
        /// InvalidOperationException.
        /// </summary>
        public void Initialize(ICameraSettings cameraSettings, string appSetupId, IDictionary<string, PublicKeysHolder> holders)
        {
            if (isInitialized || publicKeysHolders != null) throw new InvalidOperationException();
            
            setupId = appSetupId;
            publicKeysHolders = holders;
            settings = cameraSettings;
            LoadCurrentLicense(allowExceptions: false, logErrors: cameraSettings.LicenseImportOption != LicenseImportOption.Subscription);

            // Due time and period of -1 create the timer stopped. The next line gives it a single
            // due time, and later runs re-arm it the same way.
            updateDateTimer = new Timer(PeriodicCheckAndDateUpdate, null, -1, -1);
            updateDateTimer.Change(500, -1);
            isInitialized = true;
        }

        /// <summary>
        /// Runs once through the Lazy. The exit hook releases the verifier and the timer. Assigning
        /// ServicePointManager.ServerCertificateValidationCallback affects every
        /// ServicePointManager-based HTTPS connection in the AppDomain, not only the license
        /// service.
        /// </summary>
        private LicenseManager()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, __) => { ClearResources(); };

            internalSignature = new InternalSignatureProvider();

            //don't ask what this is. Unless you know about Certificate Pinning and Validation.
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
        }

        public event EventHandler LicenseStatusChanged;
        /// <summary>
        /// initialize receives the status current at subscription time. Because this runs under
        /// lockObject, a reload can't set a new status between that call and the handler being
        /// attached. A handler can therefore see one change event after the initial value, but it
        /// can't miss one.
        /// </summary>
        public void SubscribeLicenseStatusChanged(EventHandler handler, Action<LicenseStatus> initialize)
        {
            lock (lockObject)
            {
                initialize(LicenseStatus);
                LicenseStatusChanged += handler;
            }
        }

        #region Properties

        public static LicenseManager Instance => lazy.Value;
        /// <summary>
        /// The setter signs the incoming status and replaces the stored one only if the signature
        /// differs (or either side is null). An equal-signature assignment keeps the old object and
        /// raises no event. ReplaceWithActivatedLicense relies on this with its ReferenceEquals
        /// test.
        /// </summary>
        public LicenseStatus LicenseStatus { get => licenseStatus; private set
            {
                // The check runs before the null shortcut, so every assignment, including null to
                // null, goes through it.
                internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());
                if (licenseStatus == null && value == null) return;
                if (value != null)
                {
                    internalSignature.Sign(value);
                }
                if (value == null || licenseStatus == null || licenseStatus.Signature != value.Signature)
                {
                    licenseStatus = value;
                    OnLicenseStatusChanged();
                }
            } }

        #endregion Properties

        /// <summary>
        /// Activates the installed, not yet activated license on the server and reloads it. All
        /// catch blocks rethrow as LicenseActivationException, so the final reload is reached only
        /// when activation and saving succeeded.
        /// </summary>
        public void ActivateLicense()
        {
            internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());
            var currentLicense = LicenseStatus.CurrentLicense;

            // LicenseStatus must already be set (Initialize ensures that when it loaded). With
            // NoLicense, CurrentLicense is null and this exception is thrown.
            if (currentLicense == null) throw new LicenseActivationException(Resources.LicenseActivation_CantActivateNothing);
            if (currentLicense.IsActivated) throw new LicenseActivationException(Resources.LicenseActivation_CantReactivateActivatedLicense);

            try
            {
                var request = new ActivateLicenseRequest();
                request.SupplierCode = currentLicense.Supplier;
                request.LicenseSerial = currentLicense.Serial;
                request.LicenseSign = currentLicense.Signature;
                request.DeviceId = Shared.Extensions.GetDeviceId();
                request.SetupId = setupId;
                request.ClientId = Extensions.GetClientCode();
                request.OsCode = Shared.Extensions.GetOsFriendlyName();
                request.PcName = GetPcName();

                // The request is signed after every field is filled. Changing a field afterwards
                // would leave the signature stale.
                internalSignature.Sign(request);

                using (var licenseControllerChannel = CreateLicenseControllerChannelFactory())
                {
                    var licenseController = licenseControllerChannel.CreateChannel();

                    // The keep-alive goes over the same channel before activation and stores a
                    // fresh signed date. It throws if the service signature or serial in the
                    // response is wrong, which stops the activation before it is posted.
                    KeepAliveWithServer(currentLicense, licenseController);

                    var activation = licenseController.ActivateLicensePost(request);

                    // The license object is activated in memory and written back to the license
                    // file. The reload below then validates it like any other installed license.
                    currentLicense.Activate(activation);
                    currentLicense.SaveToFile(Module1.cz<string>(474190756u));
                }
            }
            catch (ProtocolException ex)
            {
                var msg = ex.GetMessage();
                Log.Error(msg, null);
                throw new LicenseActivationException(msg);
            }
            catch (EndpointNotFoundException ex)
            {
                var msg = Resources.LicenseManager_ProtocolError_CannotConnect;
                Log.Error(msg, (ex));
                throw new LicenseActivationException(msg);
            }
            catch (LicenseActivationException ex)
            {
                Log.Error(ex.Message, (ex));
                throw;
            }
            catch (Exception ex)
            {
                var msg = Resources.LicenseActivation_ServerEasyToUnderstandError;
                Log.Error(msg, ex);
                throw new LicenseActivationException(msg, ex);
            }
            // allowExceptions is true, so a freshly activated file that fails validation is
            // reported to the caller as well as reflected in LicenseStatus.
            LoadCurrentLicense(true, logErrors: true);
        }

        /// <summary>
        /// Removes the license file without throwing on failure, then reloads quietly. With the
        /// file gone, the first load stage fails and the status becomes NoLicense with no license.
        /// </summary>
        public void DeleteLicense()
        {
            Extensions.DeleteFile(Module1.dc<string>(2995639499u), safe: true);

            LoadCurrentLicense(false, logErrors: true);
        }

        /// <summary>
        /// Imports a license file that already carries activation and a service-signed date. The
        /// state test runs before the caller check, so a caller with a license already installed
        /// gets InvalidOperationException first.
        /// </summary>
        public void ImportActivatedLicense(string filePath)
        {
            if (LicenseStatus.State != LicenseState.NoLicense) throw new InvalidOperationException(Resources.LicenseManager_ImportActivated_NotActivated);
            internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());
            // Loaded with checkSign false. The service signature of the trusted date is checked in
            // ImportFromLicenseWithDate, and the supplier signature in the reload.
            var license = filePath.LoadFromFile<LicenseInformationWithTrustedDateTime>(dataContractSerializerSettings: null, checkSign: false, safe: true);
            ImportFromLicenseWithDate(license);
            LoadCurrentLicense(true, logErrors: true);
        }

        /// <summary>
        /// Check only: nothing is written. The current time is passed as UTC truncated to seconds,
        /// matching the precision of stored dates.
        /// </summary>
        public ActivatedLicenseCheck ValidateActivatedLicenseFile(string filePath, bool requireRenewal)
        {
            internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());
            return CheckActivatedLicenseFile(filePath, LicenseStatus, requireRenewal, publicKeysHolders, GetDeviceIdWithRetry, setupId, DateTime.Now.ToTruncatedSecondsUniversalTime());
        }

        /// <summary>
        /// Each of the first four failures is logged and followed by a 2-second pause. The
        /// exception filter lets the fifth failure propagate to the caller. Worst case is five
        /// calls and 8 seconds of sleep before the exception.
        /// </summary>
        private static string GetDeviceIdWithRetry()
        {
            string deviceId = null;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    deviceId = Shared.Extensions.GetDeviceId();
                    break;
                }
                catch (Exception ex) when (attempt < DeviceIdAttempts)
                {
                    Log.Warn(string.Format(Module1.db<string>(3427742801u), attempt, DeviceIdAttempts, ex.Message));
                    Thread.Sleep(DeviceIdRetryDelay);
                }
            }
            return deviceId;
        }

        /// <summary>
        /// Renewal rules hold only when the caller asks for them and a license is installed in
        /// state Ok. With NoLicense, Expired or a broken activation, any valid file may replace it.
        /// </summary>
        internal static bool RenewalRuleApplies(LicenseStatus status, bool requireRenewal)
        {
            return requireRenewal && status != null && status.State == LicenseState.Ok && status.CurrentLicense != null;
        }

        /// <summary>
        /// Returns null when the new license ends no earlier than the installed one; equal end
        /// dates pass. A missing ValidTill on either side is rejected. Example: installed until
        /// month 12 and offered until month 6 gives ShorterValidity, with both dates in the reason.
        /// </summary>
        internal static ActivatedLicenseCheck GetRenewalRejection(LicenseInformation license, LicenseInformation installedLicense)
        {
            if (license.ValidTill == null || installedLicense.ValidTill == null || license.ValidTill.Value < installedLicense.ValidTill.Value)
            {
                return Refused(ActivatedLicenseRejection.ShorterValidity, Resources.LicenseManager_RenewalRejected_ShorterValidity + FormatDate(license.ValidTill) + Resources.LicenseManager_RenewalRejected_ShorterValidity_To + FormatDate(installedLicense.ValidTill) + ".");
            }
            return null;
        }

        /// <summary>
        /// True only when an Ok installed license has the same device id, activation time, serial,
        /// hash and setup id as the offered one. Any installed state other than Ok counts as
        /// different, so the file is installed again.
        /// </summary>
        internal static bool IsSameActivation(LicenseInformation license, LicenseStatus installedStatus)
        {
            var installedLicense = (installedStatus != null && installedStatus.State == LicenseState.Ok) ? installedStatus.CurrentLicense : null;
            var installedActivation = installedLicense?.ActivationData;
            return installedActivation != null
                && license.ActivationData != null
                && installedActivation.DeviceId == license.ActivationData.DeviceId
                && installedActivation.ActivationDateUtc == license.ActivationData.ActivationDateUtc
                && installedLicense.Serial == license.Serial
                && installedLicense.GetHash().SequenceEqual(license.GetHash())
                && string.Equals(installedActivation.SetupId, license.ActivationData.SetupId);
        }

        /// <summary>
        /// Installs an accepted check result in place of the current license and returns false if
        /// it was already installed. onInstalled runs in both cases, and its exceptions are logged,
        /// not thrown. Holding the periodic-check guard for the whole swap keeps the timer from
        /// reloading or deleting files in the middle of it.
        /// </summary>
        public bool ReplaceWithActivatedLicense(ActivatedLicenseCheck acceptedCheck, Action onInstalled)
        {
            internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());
            // Only an accepted result from ValidateActivatedLicenseFile carries both a license and
            // a trusted date. Refused results have none.
            if (acceptedCheck == null || !acceptedCheck.IsAccepted || acceptedCheck.AcceptedLicense.License == null || acceptedCheck.AcceptedLicense.TrustedDateTime == null)
                throw new ArgumentException(Module1.cz<string>(80448151u), Module1.da<string>(921573204u));
            // Waits up to two minutes for a running periodic check or refresh to finish. The guard
            // taken here is released in the finally block.
            if (!WaitForPeriodicCheckGuard(ReplaceWaitTimeout))
            {
                throw new TimeoutException(string.Format(Module1.dc<string>(1872682109u), ReplaceWaitTimeout));
            }

            // Change events are held back while the files are swapped: DeleteLicense and the
            // reloads would otherwise raise several of them in the middle of the replacement (and
            // every camera stops on the passing NoLicense state). One event is raised at the end
            // when the status differs from the one before.
            var statusBefore = LicenseStatus;
            holdStatusChanged = true;
            try
            {
                var status = LicenseStatus;

                // The status is read again after the guard was obtained, because a timer run may
                // have changed it since the file was validated.
                if (IsSameActivation(acceptedCheck.AcceptedLicense.License, status))
                {
                    RunAfterInstall(onInstalled);
                    return false;
                }

                // Renewal is checked again against the status as it is now. Example: the installed
                // license was Ok and ended earlier when validated, but was renewed to a later end
                // date since; installing the file would shorten it, so this throws.
                var recheck = RecheckRenewal(acceptedCheck, status);
                if (recheck != null)
                {
                    throw new InvalidOperationException(string.Format(Module1.db<string>(3138193634u), recheck.Rejection, recheck.Reason));
                }

                // Renewal was requested but no Ok license is installed any more, so the file goes
                // in without the renewal comparison. This is only logged.
                if (acceptedCheck.RequiresRenewal && !RenewalRuleApplies(status, true))
                {
                    Log.Info(Module1.cy<string>(1777042795u) + (status?.State.ToString() ?? Module1.dc<string>(3221459081u)) + Module1.db<string>(3836416416u));
                }

                InstallWithRollback(() =>
                                    {
                                        // The license and stored-date files are captured before
                                        // anything is deleted, so the rollback can put back
                                        // exactly what was there.
                                        var previousLicense = FileSetBackup.Capture(Extensions.GetFullPath(Module1.dc<string>(2995639499u)), Extensions.GetFullPath(Module1.cz<string>(3313782431u)));
                                        return () => RestorePreviousLicense(previousLicense);
                                    },
                                    () =>
                                    {
                                        // DeleteLicense reloads and would briefly set NoLicense;
                                        // holdStatusChanged keeps that from reaching subscribers.
                                        DeleteLicense();
                                        ImportFromLicenseWithDate(acceptedCheck.AcceptedLicense);
                                    },
                                    () => LoadCurrentLicense(allowExceptions: true, logErrors: true),
                                    onInstalled);
                return true;
            }
            finally
            {
                holdStatusChanged = false;
                // Releases the guard taken by WaitForPeriodicCheckGuard, even when the install
                // threw.
                Interlocked.Exchange(ref periodicCheckStartedAt, 0);
                // Compares object identity: the property setter keeps the old object when the new
                // status has the same signature, so an unchanged status raises nothing.
                if (!ReferenceEquals(statusBefore, LicenseStatus)) OnLicenseStatusChanged();
            }
        }

        /// <summary>
        /// Returns a rejection when renewal applies and the accepted license now ends earlier than
        /// the installed one; otherwise null.
        /// </summary>
        internal static ActivatedLicenseCheck RecheckRenewal(ActivatedLicenseCheck acceptedCheck, LicenseStatus status)
        {
            if (!RenewalRuleApplies(status, acceptedCheck.RequiresRenewal)) return null;
            return GetRenewalRejection(acceptedCheck.AcceptedLicense.License, status.CurrentLicense);
        }

        /// <summary>
        /// Static and built from delegates so the order can be driven on its own. Capture runs
        /// first and can throw before anything changes. A failure in writing or loading restores
        /// the captured files and rethrows. onInstalled runs only after both succeed.
        /// </summary>
        internal static void InstallWithRollback(Func<Action> capturePrevious,
                                                 Action writeNewLicense,
                                                 Action loadNewLicense,
                                                 Action onInstalled)
        {
            var restore = capturePrevious();
            try
            {
                writeNewLicense();
                loadNewLicense();
            }
            catch (Exception ex)
            {
                Log.Warn(Module1.dc<string>(2060182814u) + ex.Message + Module1.dc<string>(1610590490u));
                restore();
                throw;
            }
            RunAfterInstall(onInstalled);
        }

        /// <summary>
        /// Exceptions from the callback are logged and swallowed, because the license is already in
        /// place when it runs.
        /// </summary>
        private static void RunAfterInstall(Action onInstalled)
        {
            try
            {
                onInstalled?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Error(Resources.LicenseManager_ReplaceWithActivatedLicense_afterInstallFailed, ex);
            }
        }

        /// <summary>
        /// The two steps are guarded separately: a failed file restore is logged and the reload is
        /// still tried. The reload does not throw, so the rollback path itself never throws.
        /// </summary>
        private void RestorePreviousLicense(FileSetBackup previousLicense)
        {
            try
            {
                previousLicense.Restore();
            }
            catch (Exception ex)
            {
                Log.Error(Module1.da<string>(3062352686u), ex);
            }
            try
            {
                // allowExceptions is false. A bad restored file leaves LicenseStatus at the state
                // the failed stage set, and the log line reports it.
                LoadCurrentLicense(allowExceptions: false, logErrors: true);
                Log.Info(Module1.db<string>(1078656610u) + (LicenseStatus?.State.ToString() ?? Module1.cz<string>(250479222u)));
            }
            catch (Exception ex)
            {
                Log.Error(Module1.da<string>(343845528u), ex);
            }
        }

        /// <summary>
        /// Static and given all inputs (installed status, key holders, device id source, setup id,
        /// time), so it touches neither files other than filePath nor instance state. Checks run in
        /// order and the first failure decides the rejection: readable, activated, supplier known
        /// and allowed, supplier signature, service-signed date for the same serial, activation
        /// binding, expiry, then renewal.
        /// </summary>
        internal static ActivatedLicenseCheck CheckActivatedLicenseFile(string filePath, LicenseStatus installedStatus, bool requireRenewal, IDictionary<string, PublicKeysHolder> holders, Func<string> getDeviceId, string expectedSetupId, DateTime nowUtc)
        {
            Log.Info(Resources.LicenseManager_Validation_Start + (installedStatus?.State.ToString() ?? Module1.cy<string>(1582863336u)) + Resources.LicenseManager_Validation_StartPart2);

            bool renewalRuleApplies = RenewalRuleApplies(installedStatus, requireRenewal);
            // The installed license is kept only when renewal rules apply, so the renewal
            // comparison below runs only in that case.
            var installedLicense = renewalRuleApplies ? installedStatus.CurrentLicense : null;

            LicenseInformationWithTrustedDateTime licenseWithDate;
            try
            {
                licenseWithDate = filePath.LoadFromFile<LicenseInformationWithTrustedDateTime>(dataContractSerializerSettings: null, checkSign: false, safe: true);
            }
            catch (Exception ex)
            {
                return Refused(ActivatedLicenseRejection.Unreadable, Resources.LicenseManager_Validation_CantReadFile + ex.Message);
            }
            // A file that deserialises to null, or lacks a license or trusted date, is Unreadable,
            // the same as one that throws.
            if (licenseWithDate == null) return Refused(ActivatedLicenseRejection.Unreadable, Resources.LicenseManager_Validation_CantReadFile);

            var license = licenseWithDate.License;
            var serviceData = licenseWithDate.TrustedDateTime;
            if (license == null || serviceData == null) return Refused(ActivatedLicenseRejection.Unreadable, Resources.LicenseManager_Validation_CantReadFile);
            if (!license.IsActivated) return Refused(ActivatedLicenseRejection.NotActivated, Resources.LicenseManager_Validation_FileNotActivated);

            SignatureVerifier verifier;
            try
            {
                verifier = CreateSignatureVerifier(license, holders);
            }
            catch (Exception ex)
            {
                return Refused(ActivatedLicenseRejection.Signature, Resources.LicenseManager_Validation_SignatureFailed + license.Supplier + ": " + ex.Message);
            }
            // The verifier is disposed at the end of this block. The expiry and renewal checks
            // after it use only dates.
            using (verifier)
            {
                try
                {
                    ValidateLicenseSign(license, verifier);
                }
                catch (Exception)
                {
                    return Refused(ActivatedLicenseRejection.Signature, Resources.LicenseManager_Validation_SignatureFailed_General);
                }

                bool serviceTimeOk;
                try
                {
                    // The trusted date must carry the service signature and name this license's
                    // serial, so a signed date taken from another license is refused.
                    serviceTimeOk = verifier.CheckServiceSignature(serviceData) && serviceData.LicenseSerial == license.Serial;
                }
                catch (Exception)
                {
                    serviceTimeOk = false;
                }
                if (!serviceTimeOk) return Refused(ActivatedLicenseRejection.TrustedDate, Resources.LicenseManager_Validation_TrustedDateMissing);

                bool deviceIdUnavailable = false;
                try
                {
                    // The wrapper sets deviceIdUnavailable only when obtaining the id throws. The
                    // catch below can then tell an unreadable device id apart from a wrong one, a
                    // bad signature or a setup id mismatch.
                    ValidateActivation(license, verifier, () => { try { return getDeviceId(); } catch { deviceIdUnavailable = true; throw; } }, expectedSetupId);
                }
                catch (Exception ex)
                {
                    return deviceIdUnavailable
                        ? Refused(ActivatedLicenseRejection.DeviceIdUnavailable, Module1.dc<string>(3672225604u) + ex.Message)
                        : Refused(ActivatedLicenseRejection.Activation, Resources.LicenseManager_Validation_ActivationCheckFailed + ex.Message);
                }
            }

            // Uses the later of the signed service time and the given time, so a clock set earlier
            // than the service time does not extend the license.
            var lastLaunchedUtc = serviceData.DateTimeUtc > nowUtc ? serviceData.DateTimeUtc : nowUtc;
            if (IsExpiredAt(license, lastLaunchedUtc)) return Refused(ActivatedLicenseRejection.Expired, Resources.LicenseManager_Validation_Expired + FormatDate(license.ValidTill) + Resources.LicenseManager_Validation_ExpiredPart2);

            if (installedLicense != null)
            {
                var renewalRejection = GetRenewalRejection(license, installedLicense);
                if (renewalRejection != null) return renewalRejection;
            }

            // Only this result carries licenseWithDate and the requireRenewal flag.
            // ReplaceWithActivatedLicense uses both to recheck renewal before installing.
            return new ActivatedLicenseCheck(ActivatedLicenseRejection.None, Module1.cz<string>(3670323157u) + license.Serial + Module1.da<string>(1992255295u) + FormatDate(license.ValidTill) + Resources.LicenseManager_Validation_Ends, licenseWithDate, requireRenewal);
        }

        /// <summary>
        /// Rejections carry no license and never require renewal, so ReplaceWithActivatedLicense
        /// refuses them with ArgumentException.
        /// </summary>
        private static ActivatedLicenseCheck Refused(ActivatedLicenseRejection rejection, string reason)
        {
            return new ActivatedLicenseCheck(rejection, reason, null, false);
        }

        /// <summary>
        /// Invariant culture keeps the text independent of the user's locale. A null date gives the
        /// not-activated text.
        /// </summary>
        private static string FormatDate(DateTime? value)
        {
            return value?.ToString(Module1.cz<string>(2874348525u), CultureInfo.InvariantCulture) ?? Resources.LicenseManager_NotActivatedDate;
        }

        #region Subscription seats

        /// <summary>
        /// Asks the service for a seat and returns its status. When assigned, the returned license
        /// and date are imported and reloaded without throwing. For any other status an installed
        /// license is deleted. With no license installed nothing changes. Channel and server
        /// exceptions reach the caller; the periodic check catches them.
        /// </summary>
        public SeatAssignmentStatus ReserveSubscriptionSeat(string subscriptionSerial, string keyHash)
        {
            internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());

            AssignedSeat assignment;
            using (var licenseControllerChannel = CreateLicenseControllerChannelFactory())
            {
                var licenseController = licenseControllerChannel.CreateChannel();
                var request = new SubscriptionSeatRequest(subscriptionSerial, keyHash, GetPcName(), Shared.Extensions.GetDeviceId(), Shared.Extensions.GetOsFriendlyName(), Extensions.GetClientCode(), setupId);
                internalSignature.Sign(request);
                assignment = licenseController.ReserveSubscriptionSeat(request);
            }

            // The channel is already closed here, so file writes and reloads don't hold a
            // connection open.
            if (assignment.Status == SeatAssignmentStatus.Assigned)
            {
                ImportFromLicenseWithDate(assignment.License);
                LoadCurrentLicense(allowExceptions: false, logErrors: true);
            }
            else if (this.LicenseStatus.State != LicenseState.NoLicense)
            {
                DeleteLicense();
            }

            return assignment.Status;
        }

        /// <summary>
        /// Sends the same signed seat request to release the seat. The local license files are left
        /// as they are.
        /// </summary>
        public void ReleaseSubscriptionSeat(string subscriptionSerial, string keyHash)
        {
            internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());
            using (var licenseControllerChannel = CreateLicenseControllerChannelFactory())
            {
                var licenseController = licenseControllerChannel.CreateChannel();
                var request = new SubscriptionSeatRequest(subscriptionSerial, keyHash, GetPcName(), Shared.Extensions.GetDeviceId(), Shared.Extensions.GetOsFriendlyName(), Extensions.GetClientCode(), setupId);
                internalSignature.Sign(request);
                licenseController.ReleaseSubscriptionSeat(request);
            }
        }

        #endregion

        #region Proxy license activation
        /// <summary>
        /// Gets an activated license through a proxy server on the local network. The request id
        /// persists through the two delegates: with no stored id, a request is registered and its
        /// id stored. Then the activated license is fetched. When the server returns null, nothing
        /// is imported and the id stays stored for a later call.
        /// </summary>
        public void ImportActivatedLicenseFromLocalServer(string serverAddress, Func<string> getRequestId, Action<string> setRequestId, string comment)
        {
            internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());
            if (this.LicenseStatus.State != LicenseState.NoLicense)
                throw new InvalidOperationException(Module1.cz<string>(3251612546u));

            LicenseInformationWithTrustedDateTime licenseWithDate = null;
            // The binding comes from the named endpoint configuration. Only the address is
            // supplied here.
            using (var licenseControllerChannel = new ChannelFactory<IProxyActivationService>(Module1.cz<string>(3230889251u), new EndpointAddress(serverAddress)))
            {
                string requestId;
                var licenseController = licenseControllerChannel.CreateChannel();

                requestId = getRequestId();
                if (string.IsNullOrWhiteSpace(requestId))
                {
                    requestId = licenseController.RegisterLicenseRequest(CreateRequest(isLocalServer: true, comment: comment));
                    setRequestId(requestId);
                }

                licenseWithDate = licenseController.GetActivatedLicense(requestId);
            }
            if (licenseWithDate != null)
            {
                ImportFromLicenseWithDate(licenseWithDate);
                LoadCurrentLicense(allowExceptions: true, logErrors: true);
            }
        }

        /// <summary>
        /// Imports a license that is not yet activated. Its supplier signature is checked before
        /// saving. An activated file is refused here, since activated files go through
        /// ImportActivatedLicense.
        /// </summary>
        public void ImportLicense(string fileName)
        {
            if (LicenseStatus.State != LicenseState.NoLicense) throw new InvalidOperationException(Resources.LicenseManager_ImportActivated_NotActivated);
            internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());

            var license = fileName.LoadFromFile<LicenseInformation>(dataContractSerializerSettings: null, checkSign: false, safe: true);

            // The signature is checked with a verifier built for the imported file's supplier (the
            // one left from the last load is null or disposed when no license is installed).
            this.DisposeSignatureVerifier(signatureVerifier);
            signatureVerifier = CreateSignatureVerifier(license);
            ValidateLicenseSign(license, signatureVerifier);

            if (license.IsActivated)
            {
                var msg = Resources.LicenseManager_ImportLicenseActivated;
                Log.Error(msg);
                throw new LicenseValidationException(msg);
            }

            license.SaveToFile(Module1.cz<string>(474190756u));
            // The saved license reloads as NoActivation when valid. ActivateLicense can then
            // activate it.
            LoadCurrentLicense(allowExceptions: true, logErrors: true);
        }

        /// <summary>
        /// Builds a signed request describing this machine for proxy activation. isLocalServer
        /// selects which suffix is appended to the client code.
        /// </summary>
        public ProxyLicenseRequest CreateRequest(bool isLocalServer = false, string comment = "")
        {
            internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());
            var request = new ProxyLicenseRequest(Shared.Extensions.GetDeviceId(), setupId, GetPcName(), Extensions.GetClientCode() + Module1.da<string>(2323432676u) + (isLocalServer ? Module1.cy<string>(2812463900u) : Module1.dc<string>(226715680u)), Shared.Extensions.GetOsFriendlyName(), comment);
            internalSignature.Sign(request);
            return request;
        }
        #endregion

        #region Connectivity checks

        /// <summary>
        /// Asks the license service for the caller's address as it sees it. SupplierCode is null
        /// when no license is loaded.
        /// </summary>
        public string GetMyIpAddress()
        {
            internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());
            using (var licenseControllerChannel = CreateLicenseControllerChannelFactory())
            {
                var licenseController = licenseControllerChannel.CreateChannel();
                var request = new CheckMyIpRequest();
                request.ClientCode = Extensions.GetClientCode();
                request.DeviceId = Shared.Extensions.GetDeviceId();
                request.SupplierCode = LicenseStatus?.CurrentLicense?.Supplier;
                internalSignature.Sign(request);
                return licenseController.CheckMyIp(request);
            }
        }

        /// <summary>
        /// Asks the license service whether the given address and port accept TCP connections from
        /// outside. The request is signed after all fields are set.
        /// </summary>
        public bool CheckTcpPortOpen(string ipAddress, int port)
        {
            internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());
            using (var licenseControllerChannel = CreateLicenseControllerChannelFactory())
            {
                var licenseController = licenseControllerChannel.CreateChannel();
                var request = new CheckTcpPortOpenRequest();
                request.ClientCode = Extensions.GetClientCode();
                request.DeviceId = Shared.Extensions.GetDeviceId();
                request.SupplierCode = LicenseStatus?.CurrentLicense?.Supplier;
                request.IpAddress = ipAddress;
                request.Port = port;
                internalSignature.Sign(request);
                return licenseController.CheckTcpPortOpen(request);
            }
        }

        #endregion

        #region Private/IPC
        /// <summary>
        /// Outside subscription mode the endpoint comes entirely from configuration. In
        /// subscription mode the server address setting must parse as an absolute URI, or
        /// InvalidOperationException is thrown.
        /// </summary>
        private ChannelFactory<ILicenseController> CreateLicenseControllerChannelFactory()
        {
            if (settings.LicenseImportOption == LicenseImportOption.Subscription)
            {
                ChannelFactory<ILicenseController> factory;

                Uri serverUri;
                //Allow local testing with custom configuration and self-hosted service.
                if (!Uri.TryCreate(settings.LocalSubscriptionServerAddress, UriKind.Absolute, out serverUri))
                    throw new InvalidOperationException(Module1.db<string>(1057019132u) + settings.LocalSubscriptionServerAddress);
                // A local server or a plain http address gets an endpoint built from that address
                // with transport security off. An https address that is not marked local uses the
                // configured endpoint.
                if (settings.IsLocalSubscriptionServer || (serverUri.Scheme == Uri.UriSchemeHttp))
                {
                    factory = new ChannelFactory<ILicenseController>("ILicenseController", new EndpointAddress(new Uri(serverUri, "ILicenseController.svc")));
                    // The configured endpoint's binding has to be a WebHttpBinding, or this cast
                    // throws InvalidCastException.
                    var webHttpBinding = (WebHttpBinding)factory.Endpoint.Binding;
                    var security = new WebHttpSecurity();
                    security.Mode = WebHttpSecurityMode.None;
                    webHttpBinding.Security = security;
                }
                else
                {
                    factory = new ChannelFactory<ILicenseController>("ILicenseController");
                }
                return factory;
            }
            else
            {
                return new ChannelFactory<ILicenseController>("ILicenseController");
            }
        }
        /// <summary>
        /// Host name lookup failure is logged and replaced by a fixed name, so requests can still
        /// be built.
        /// </summary>
        private string GetPcName()
        {
            try
            {
                return Dns.GetHostName();
            }
            catch (Exception ex)
            {
                Log.Error(Module1.cy<string>(2217282478u), ex);
                return Module1.da<string>(2699596847u);
            }
        }

        /// <summary>
        /// Writes a service-signed license and trusted date pair to disk. A missing license or date
        /// is logged and ignored without an exception, so callers that reload afterwards see the
        /// old files. A bad service signature or a serial mismatch throws before anything is
        /// written.
        /// </summary>
        private void ImportFromLicenseWithDate(LicenseInformationWithTrustedDateTime licenseWithDate)
        {
            if (licenseWithDate.License == null)
            {
                Log.Error(Resources.LicenseManager_ImportLicenseNotActivated);
                return;
            }
            if (licenseWithDate.TrustedDateTime == null)
            {
                Log.Error(Module1.cy<string>(1828923560u));
                return;
            }

            // Replaces the shared verifier with one for the incoming supplier. KeepAliveWithServer
            // then checks responses with that supplier's service key.
            this.DisposeSignatureVerifier(signatureVerifier);
            signatureVerifier = this.CreateSignatureVerifier(licenseWithDate.License);
            if (!signatureVerifier.CheckServiceSignature(licenseWithDate.TrustedDateTime) || licenseWithDate.TrustedDateTime.LicenseSerial != licenseWithDate.License.Serial)
            {
                throw new LicenseValidationException(Resources.LicenseManager_ImportLicense_NotServiceSigned);
            }
            // The date is written before the license file. Both are signed internally, and the
            // expiry check later requires the date's serial to match the license.
            var storedDate = new StoredDate(licenseWithDate.TrustedDateTime.LicenseSerial, licenseWithDate.TrustedDateTime.DateTimeUtc, true);
            internalSignature.Sign(storedDate);
            storedDate.SaveToFile(Module1.dc<string>(1600356290u), safe: true);
            licenseWithDate.License.SaveToFile(Module1.cz<string>(474190756u), safe: true);
        }

        #endregion

        /// <summary>
        /// Runs the periodic check on the calling thread, re-arming the timer as usual. If the
        /// guard stays busy for 15 seconds, the call is only logged and skipped.
        /// </summary>
        public void RefreshLicense()
        {
            if (!WaitForPeriodicCheckGuard(RefreshWaitTimeout))
            {
                Log.Warn(string.Format(Module1.dc<string>(1688402443u), RefreshWaitTimeout));
                return;
            }
            RunPeriodicCheckOwned();
        }

        /// <summary>
        /// Polls the guard every 100 ms until acquired or past the deadline. The deadline is in
        /// Stopwatch ticks: a 15-second timeout adds 15 × Stopwatch.Frequency to the current
        /// timestamp.
        /// </summary>
        private bool WaitForPeriodicCheckGuard(TimeSpan timeout)
        {
            long deadline = Stopwatch.GetTimestamp() + (long)(timeout.TotalSeconds * Stopwatch.Frequency);
            while (!TryAcquirePeriodicCheck())
            {
                if (Stopwatch.GetTimestamp() >= deadline) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Never 0, because 0 marks the guard as free. Without this, a timestamp of 0 would leave
        /// the guard looking unheld.
        /// </summary>
        private static long GuardStampNow()
        {
            return Math.Max(Stopwatch.GetTimestamp(), 1L);
        }

        /// <summary>
        /// Takes the guard only when it is free, storing the time of taking. The caller then owns
        /// the release.
        /// </summary>
        private bool TryAcquirePeriodicCheck()
        {
            return Interlocked.CompareExchange(ref periodicCheckStartedAt, GuardStampNow(), 0) == 0;
        }

        private void ClearResources()
        {
            DisposeSignatureVerifier(signatureVerifier);
            signatureVerifier = null;
            if (updateDateTimer != null)
            {
                updateDateTimer.Dispose();
                updateDateTimer = null;
            }
        }
        /// <summary>
        /// Uses the key holders given to Initialize.
        /// </summary>
        private SignatureVerifier CreateSignatureVerifier(LicenseInformation licenseInformation)
        {
            return CreateSignatureVerifier(licenseInformation, publicKeysHolders);
        }

        /// <summary>
        /// Picks the supplier's key holder and checks that it is allowed for this kind of license.
        /// A license that is trial, subscription, or neither (commercial) needs the matching
        /// AllowedUsage flag. Example: a trial license whose supplier allows only Commercial
        /// throws. A license that is both trial and subscription needs both flags.
        /// </summary>
        private static SignatureVerifier CreateSignatureVerifier(LicenseInformation licenseInformation, IDictionary<string, PublicKeysHolder> publicKeysHolders)
        {
            if (licenseInformation == null) throw new ArgumentNullException(Module1.db<string>(1587492300u));

            if (!publicKeysHolders.ContainsKey(licenseInformation.Supplier)) throw new LicenseValidationException(Module1.cz<string>(3359473732u));
            var holder = publicKeysHolders[licenseInformation.Supplier];

            var isSubscription = Extensions.IsSubscription(licenseInformation);
            var isCommercial = !licenseInformation.IsTrial && !isSubscription;

            if (licenseInformation.IsTrial && !holder.AllowedUsage.HasFlag(SupplierKeyAllowedUsage.Trial))
                throw new LicenseValidationException(Module1.cz<string>(4134725069u));
            if (isCommercial && !holder.AllowedUsage.HasFlag(SupplierKeyAllowedUsage.Commercial))
                throw new LicenseValidationException(Module1.cz<string>(4134725069u));
            if (isSubscription && !holder.AllowedUsage.HasFlag(SupplierKeyAllowedUsage.Subscription))
                throw new LicenseValidationException(Module1.cz<string>(4134725069u));

            return new SignatureVerifier(holder.SupplierPublicKey, holder.ServicePublicKey);
        }

        private void DisposeSignatureVerifier(SignatureVerifier signatureVerifier1)
        {
            if (signatureVerifier1 != null)
            {
                signatureVerifier1.Dispose();
            }
        }

        /// <summary>
        /// Reloads the installed license in three stages and sets LicenseStatus from the first
        /// failure. A load or supplier signature failure gives NoLicense with no license; a license
        /// that is not activated gives NoActivation; an activation check failure gives
        /// CorruptedActivation; an expiry failure gives Expired; otherwise the status is Ok. With
        /// allowExceptions the status is set and then the exception is rethrown.
        /// </summary>
        private void LoadCurrentLicense(bool allowExceptions, bool logErrors = true)
        {
            lock (lockObject)
            {
                // The previous verifier is disposed before the load builds a new one for the
                // loaded supplier.
                DisposeSignatureVerifier(signatureVerifier);
                LicenseInformation license = null;

                if (!ValidateLicenseSetStatusAndThrow(
                    () =>
                    {
                        license = Extensions.LoadFromFile<LicenseInformation>(Module1.db<string>(2023153603u), dataContractSerializerSettings: null, checkSign: true, safe: true);//licenseFilePath
                        signatureVerifier = CreateSignatureVerifier(license);
                        ValidateLicenseSign(license, signatureVerifier);
                    },
                    null,
                    LicenseState.NoLicense, allowExceptions: allowExceptions, logErrors: logErrors)) return;

                if (!license.IsActivated)
                {
                    LicenseStatus = new LicenseStatus(license, LicenseState.NoActivation);
                    return;
                }

                if (!ValidateLicenseSetStatusAndThrow(
                    () => ValidateActivation(license, signatureVerifier, Shared.Extensions.GetDeviceId, setupId),
                    license, LicenseState.CorruptedActivation, allowExceptions: allowExceptions, logErrors: logErrors)) return;

                if (!ValidateLicenseSetStatusAndThrow(
                    () => ValidateExpiring(license),
                    license, LicenseState.Expired, allowExceptions: allowExceptions, logErrors: logErrors)) return;

                LicenseStatus = new LicenseStatus(license, LicenseState.Ok);
            }
        }

        /// <summary>
        /// The delegate is copied first, so a handler removed on another thread can't leave a null
        /// to invoke. Nothing is raised while a replacement holds events back.
        /// </summary>
        private void OnLicenseStatusChanged()
        {
            var invoker = LicenseStatusChanged;
            if (invoker != null && !holdStatusChanged)
            {
                invoker(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Timer callback. When the guard is free it takes it and runs the check. When the guard is
        /// held it never waits or steals it: under 15 minutes it looks again in 5 minutes, and
        /// beyond that it logs the age and looks again in 30.
        /// </summary>
        private void PeriodicCheckAndDateUpdate(object sender)
        {
            long now = GuardStampNow();
            long checkStartedAt = Interlocked.CompareExchange(ref periodicCheckStartedAt, now, 0);
            if (checkStartedAt != 0)
            {
                var elapsed = TimeSpan.FromSeconds((now - checkStartedAt) / (double)Stopwatch.Frequency);
                if (elapsed < WedgedCheckThreshold)
                {
                    Log.Info(Module1.db<string>(2797225877u));
                    RearmTimer(RenewalRetryDelaysMs[0]);
                    return;
                }
                Log.Warn(string.Format(Module1.dc<string>(3274407396u), elapsed));
                RearmTimer(RenewalRetryDelaysMs[2]);
                return;
            }

            RunPeriodicCheckOwned();
        }

        /// <summary>
        /// Caller must already hold the guard; this method releases it. Errors in the check are
        /// logged. Scheduling still runs, and if scheduling itself fails the timer falls back to
        /// the full eight-hour period. The guard is released last.
        /// </summary>
        private void RunPeriodicCheckOwned()
        {
            bool serverUnreachable = false;
            try
            {
                serverUnreachable = PeriodicCheckAndDateUpdateCore();
            }
            catch (Exception ex)
            {
                Log.Error(Module1.cz<string>(3881800818u), ex);
            }
            finally
            {
                try
                {
                    ScheduleNextPeriodicCheck(serverUnreachable);
                }
                catch (Exception ex)
                {
                    Log.Error(Module1.cy<string>(1119954733u), ex);
                    RearmTimer(RenewalPeriodMs);
                }
                Interlocked.Exchange(ref periodicCheckStartedAt, 0);
            }
        }

        /// <summary>
        /// Returns true only when a subscription seat renewal failed because the server looked
        /// unreachable; that drives the short retry delays. Nothing is checked with no status,
        /// NoLicense or NoActivation. In subscription mode the seat reservation is the renewal;
        /// otherwise the trusted date is refreshed and the license reloaded.
        /// </summary>
        private bool PeriodicCheckAndDateUpdateCore()
        {
            if (LicenseStatus == null) return false;
            var state = LicenseStatus.State;
            if (state == LicenseState.NoLicense || state == LicenseState.NoActivation) return false;
            if (settings.LicenseImportOption == LicenseImportOption.Subscription)
            {
                try
                {
                    ReserveSubscriptionSeat(settings.SubscriptionSerial, settings.SubscriptionSecretKeyHash);
                }
                catch (Exception ex)
                {
                    var msg = ex is ProtocolException pex ? pex.GetMessage() : ex.Message;
                    Log.Error(Module1.da<string>(4034414659u) + msg, (ex is ProtocolException ? null : ex));

                    //When the seat call fails, the local license file still decides how long the client may keep running.
                    bool serverUnreachable = IsLicenseServerUnreachable(ex);
                    try
                    {
                        // The keep-alive may still refresh the trusted date or advance it locally.
                        // The reload then applies the expiry rules to the files on disk.
                        UpdateDate();
                        LoadCurrentLicense(false, logErrors: true);
                    }
                    catch (Exception reloadEx)
                    {
                        Log.Error(Module1.dc<string>(2937724863u), reloadEx);
                    }
                    return serverUnreachable;
                }
                return false;
            }

            UpdateDate();
            LoadCurrentLicense(false, logErrors: true);
            return false;
        }

        /// <summary>
        /// Retry index 0, 1 and 2 give 5, 15 and 30 minutes. Index 3 gives eight hours, and the
        /// index stays at 3 while failures continue. A run without an unreachable server resets the
        /// index to 0 and uses eight hours.
        /// </summary>
        private void ScheduleNextPeriodicCheck(bool serverUnreachable)
        {
            int delay;
            if (serverUnreachable)
            {
                int attempt = renewalRetryIndex;
                delay = attempt < RenewalRetryDelaysMs.Length ? RenewalRetryDelaysMs[attempt] : RenewalPeriodMs;
                renewalRetryIndex = Math.Min(attempt + 1, RenewalRetryDelaysMs.Length);
                Log.Info(string.Format(Module1.da<string>(151513261u), TimeSpan.FromMilliseconds(delay), attempt + 1));
            }
            else
            {
                renewalRetryIndex = 0;
                delay = RenewalPeriodMs;
                Log.Info(string.Format(Module1.cz<string>(1162304202u), TimeSpan.FromMilliseconds(delay)));
            }
            RearmTimer(delay);
        }

        /// <summary>
        /// A timer already cleared or disposed at process exit is skipped, so a late run can't
        /// throw here.
        /// </summary>
        private void RearmTimer(int delayMs)
        {
            try
            {
                var timer = updateDateTimer;
                if (timer == null) return;
                timer.Change(delayMs, -1);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Decides whether a failed seat call counts as the server being unreachable. A
        /// ProtocolException counts only with an HTTP response status of 500 or above, so 4xx
        /// answers don't trigger fast retries. ProtocolException and FaultException both derive
        /// from CommunicationException, so they are tested before the final line, which treats
        /// other communication errors and timeouts as unreachable.
        /// </summary>
        private static bool IsLicenseServerUnreachable(Exception ex)
        {
            if (ex is ProtocolException)
            {
                try
                {
                    var webException = ex.InnerException as System.Net.WebException;
                    var httpResponse = webException?.Response as System.Net.HttpWebResponse;
                    return httpResponse != null && (int)httpResponse.StatusCode >= 500;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }

            if (ex is FaultException)
            {
                return false;
            }

            return ex is CommunicationException || ex is TimeoutException;
        }

        /// <summary>
        /// Refreshes the trusted date from the server. If that fails for any reason, the stored
        /// date is moved forward to the local time instead. Timeouts and unreachable endpoints are
        /// logged without the exception.
        /// </summary>
        private void UpdateDate()
        {
            if (LicenseStatus == null) return;
            if (LicenseStatus.State == LicenseState.NoLicense) return;
            try
            {
                KeepAliveWithServer(LicenseStatus.CurrentLicense);
            }
            catch (Exception ex)
            {
                if (ex is ProtocolException)
                    Log.Error(Resources.LicenseManager_RegularCheckError + ((ProtocolException)ex).GetMessage());
                else
                    Log.Warn(Module1.da<string>(3877691769u), (ex is TimeoutException || ex is EndpointNotFoundException) ? null : ex);
                try
                {
                    UpdateStoredDateFile();
                }
                catch (Exception ex2)
                {
                    Log.Error(Module1.cy<string>(1947244749u), ex2);
                }
            }
        }

        /// <summary>
        /// Only moves the stored date forward, and only when it belongs to the current serial. A
        /// clock set back, or a date left from another license, leaves the file untouched. The
        /// false flag marks a date not received from the server.
        /// </summary>
        private void UpdateStoredDateFile()
        {
            if (LicenseStatus.CurrentLicense == null)
                return;

            var taken = Extensions.LoadFromFile<StoredDate>(Module1.cz<string>(3313782431u), dataContractSerializerSettings: null, checkSign: true, safe: true);
            DateTime now = DateTime.Now.ToTruncatedSecondsUniversalTime();
            if (taken.LastLaunchDateUtc < now && taken.LicenseSerial == LicenseStatus.CurrentLicense.Serial)
            {
                var newTaken = new StoredDate(LicenseStatus.CurrentLicense.Serial, now, false);
                internalSignature.Sign(newTaken);
                newTaken.SaveToFile(Module1.cy<string>(3937344627u));
            }
        }

        /// <summary>
        /// Reports this client to the service over the given channel, or over a new one. The
        /// response must be service-signed and for the same serial. A response saying the license
        /// is no longer alive deletes an Ok license. Otherwise the server time is stored as a
        /// signed trusted date.
        /// </summary>
        private void KeepAliveWithServer(LicenseInformation license, ILicenseController client = null)
        {
            internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());
            var request = new ClientKeepAliveRequest(license.Supplier, license.Serial, Extensions.IsSubscription(license) ? settings.SubscriptionSerial : null, Extensions.GetClientCode(), Shared.Extensions.GetDeviceId());
            ClientKeepAliveResponse response;
            internalSignature.Sign(request);
            if (client != null)
            {
                response = client.ClientKeepAlive(request);
            }
            else
            {
                using (var licenseControllerChannel = CreateLicenseControllerChannelFactory())
                {
                    var licenseController = licenseControllerChannel.CreateChannel();
                    response = licenseController.ClientKeepAlive(request);
                }
            }
            if (response == null)
                throw new LicenseValidationException(Module1.da<string>(1302499169u));

            // Uses the verifier from the last load or import, so this depends on that verifier
            // matching the license's supplier.
            if (!signatureVerifier.CheckServiceSignature(response))//compare the signature of server
                throw new LicenseValidationException(Module1.cz<string>(2061895309u));
            if (response.LicenseSerial != license.Serial)
                throw new LicenseValidationException(Module1.cz<string>(2061895309u));
            if (!response.IsAlive)
            {
                if (LicenseStatus != null && LicenseStatus.State == LicenseState.Ok)
                {
                    Log.Warn(Module1.cz<string>(2816423351u) + license.Serial + Module1.cz<string>(975294287u));
                    DeleteLicense();
                }
                return;
            }

            var storedDate = new StoredDate(license.Serial, response.DateTime.DateTimeUtc, true);
            internalSignature.Sign(storedDate);

            storedDate.SaveToFile(Module1.cz<string>(3313782431u));
        }
        /// <summary>
        /// Checks in this order: activated, serial and supplier equal to those in the activation
        /// data, service signature on the activation data, then device id and setup id. getDeviceId
        /// is called only after the signature check passes and only without IgnoreDeviceId.
        /// </summary>
        private static void ValidateActivation(LicenseInformation license, SignatureVerifier verifier, Func<string> getDeviceId, string expectedSetupId)
        {
            if (!license.IsActivated)
                throw new LicenseActivationException(Module1.cz<string>(2148532940u));

            if (license.Serial != license.ActivationData.LicenseSerial)
                throw new LicenseActivationException();

            if (!string.Equals(license.Supplier, license.ActivationData.Supplier))
                throw new LicenseActivationException();

            if (!verifier.CheckServiceSignature(license.ActivationData)) throw new LicenseActivationException();

            // A license with the IgnoreDeviceId flag skips the device and setup id binding. Serial,
            // supplier and the service signature are still checked before this.
            if (license.Features.HasFlag(LicenseFeatures.IgnoreDeviceId))
                return;

            if (license.ActivationData.DeviceId != getDeviceId()) throw new LicenseActivationException();

            if (!string.Equals(license.ActivationData.SetupId, expectedSetupId))
            {
                throw new LicenseActivationException(Module1.cy<string>(2622818225u));
            }
        }

        /// <summary>
        /// A non-trial license with exactly 18250 usage days is treated as never expiring. Any
        /// other value uses the date check.
        /// </summary>
        private static bool IsUnlimited(LicenseInformation license)
        {
            return !license.IsTrial && license.UsageDays == 18250;
        }

        /// <summary>
        /// Expired once activation time plus UsageDays is at or before the given time. Example:
        /// activated with 30 usage days, the license counts as expired from exactly 30 days after
        /// activation.
        /// </summary>
        private static bool IsExpiredAt(LicenseInformation license, DateTime lastLaunchedUtc)
        {
            return !IsUnlimited(license) && license.ActivationData.ActivationDateUtc + TimeSpan.FromDays(license.UsageDays) <= lastLaunchedUtc;
        }

        /// <summary>
        /// Requires a stored date for the same serial with a valid internal signature, otherwise
        /// the network sync error is thrown. The later of now and the stored date is then compared,
        /// so moving the clock back cannot hide an expiry already reached.
        /// </summary>
        private void ValidateExpiring(LicenseInformation license)
        {
            if (IsUnlimited(license))
                return;

            var taken = Extensions.LoadFromFile<StoredDate>(Module1.da<string>(1642907788u), dataContractSerializerSettings: null, checkSign: true, safe: false);
            if (taken == null || taken.LicenseSerial != license.Serial || !taken.VerifyInternalSign()) throw new LicenseValidationException(Resources.LicenseManager_Validation_NetworkSync);
            DateTime now = DateTime.Now.ToTruncatedSecondsUniversalTime();
            var lastLaunced = now > taken.LastLaunchDateUtc ? now : taken.LastLaunchDateUtc;
            if (IsExpiredAt(license, lastLaunced)) throw new LicenseValidationException(Resources.LicenseManager_Validation_DateError);
        }

        /// <summary>
        /// Runs one validation stage. On failure it sets LicenseStatus to the given license and
        /// state, then either rethrows or returns false so the caller stops. A missing file is not
        /// logged, since NoLicense is an expected state.
        /// </summary>
        private bool ValidateLicenseSetStatusAndThrow(Action validateAction, LicenseInformation licenseToSet, LicenseState state, bool allowExceptions, bool logErrors)
        {
            internalSignature.CheckCallerIsTrusted(Assembly.GetCallingAssembly().GetName().GetPublicKeyToken());
            try
            {
                validateAction();
            }
            catch (Exception ex)
            {
                if (logErrors && !(ex is FileNotFoundException))
                    Log.Error(Module1.cy<string>(3036463233u), ex);

                LicenseStatus = new LicenseStatus(licenseToSet, state);
                if (allowExceptions) throw;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every license needs the supplier signature. A subscription license also needs the
        /// service signature and an accepted version format.
        /// </summary>
        private static void ValidateLicenseSign(LicenseInformation license, SignatureVerifier verifier)
        {
            if (Extensions.IsSubscription(license))
            {
                if (!verifier.CheckSupplierSignature(license))
                    throw new LicenseValidationException();
                if (!verifier.CheckServiceSignature(license))
                    throw new LicenseValidationException();
                else if (!(LicenseVersionFormat.IsAccepted(license.Version)))
                    throw new LicenseValidationException();
            }
            else
            {
                if (!verifier.CheckSupplierSignature(license))
                    throw new LicenseValidationException();
            }
        }

        /// <summary>
        /// With no TLS errors the certificate is accepted as usual. With any error, including a
        /// name mismatch or an untrusted chain, it is accepted only if its hash string matches
        /// KnownCertThumb.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None) return true;
            return (cert.GetCertHashString().IsEqual(KnownCertThumb));
        }
    }
}
