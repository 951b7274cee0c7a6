/*
 * Backs a licence dialog that offers four ways to import a licence: a licence file, an offline
 * activated file, a licence server, or a subscription seat. The constructor seeds the server and
 * subscription inputs from the settings and starts on the file option. Every setter also raises a
 * change for CanOk, so the OK state is recomputed whenever the option or an input changes. CanOk
 * tests only the inputs of the chosen option, and Import, run on OK, acts on that same option
 * through the licence client. The two commands fill the file paths through an open-file dialog and
 * write an offline activation request to disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Camera.Common;
using Microsoft.Win32;
using Shared;

namespace Camera.UI.ViewModel
{
    internal class LicenseDialogViewModel : ViewModelBase
    {
        private string activatedLicenseFilePath;
        private LicenseImportOption importOption;
        private string licenseFilePath;
        private string licenseServerAddress;
        private string subscriptionSerial;
        private string subscriptionSecretKey;
        private bool isLocalSubscriptionServer;
        private string localSubscriptionServerAddress;
        /// <summary>
        /// Id of the request registered at the licence server; the callback passed in Import writes
        /// it, and later Server imports read it back for as long as this view model lives.
        /// </summary>
        private string serverRequestId;

        public LicenseDialogViewModel(IFactory factory)
            : base(factory)
        {
            // The program's settings (Settings1) keep the licence server address; the settings
            // interface does not carry it.
            LicenseServerAddress = (Settings as Settings1)?.LicenseServerAddress;
            IsLocalSubscriptionServer = Settings.IsLocalSubscriptionServer;
            LocalSubscriptionServerAddress = Settings.LocalSubscriptionServerAddress;
            // Starting on File makes CanOk test LicenseFilePath first, which is null until a file
            // is picked, so OK starts disabled.
            ImportOption = LicenseImportOption.File;

            // The command parameter must be a boxed bool: true fills ActivatedLicenseFilePath
            // using the activated-file filter, and false fills LicenseFilePath. A null or non-bool
            // parameter throws at the cast.
            OpenFileCommand = new DelegateCommand(isActivatedObject => SetupFilePath((bool) isActivatedObject),
                                                  _ => ImportOption == LicenseImportOption.File
                                                       || ImportOption == LicenseImportOption.Offline);

            // Writing an activation request is offered only on the offline option, the same option
            // whose activated file is picked and imported afterwards.
            ActivationRequestCommand = new DelegateCommand(_ => CreateActivationRequest(),
                                                           _ => ImportOption == LicenseImportOption.Offline);
        }

        public string ActivatedLicenseFilePath
        {
            get { return activatedLicenseFilePath; }
            private set
            {
                if (value == activatedLicenseFilePath)
                {
                    //  Nothing to change.
                    return;
                }

                activatedLicenseFilePath = value;
                OnPropertyChanged(nameof(ActivatedLicenseFilePath));
                OnPropertyChanged(nameof(CanOk));
            }
        }

        public DelegateCommand ActivationRequestCommand { get; }

        /// <summary>
        /// Only the inputs of the current option count. For example, with Server chosen, a missing
        /// licence file does not matter, but a relative address such as "licenses/server" fails the
        /// absolute-URI test and keeps OK off.
        /// </summary>
        public bool CanOk
        {
            get
            {
                switch (ImportOption)
                {
                    case LicenseImportOption.File:
                        return IsFilePathValid(LicenseFilePath);
                    case LicenseImportOption.Offline:
                        return IsFilePathValid(ActivatedLicenseFilePath);
                    case LicenseImportOption.Server:
                        return Uri.TryCreate(LicenseServerAddress, UriKind.Absolute, out var _);
                    case LicenseImportOption.Subscription:
                        // The serial must parse as a GUID and the key must not be blank. The local
                        // address is checked only when the local server is chosen, so a valid GUID
                        // and key with IsLocalSubscriptionServer false pass even if the address is
                        // empty.
                        return Guid.TryParse(SubscriptionSerial, out var _) && !string.IsNullOrWhiteSpace(SubscriptionSecretKey)
                               && (IsLocalSubscriptionServer
                                   ? Uri.TryCreate(LocalSubscriptionServerAddress, UriKind.Absolute, out var _)
                                   : true);
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this one raises both changes even when the value is unchanged;
        /// CanOk switches to a different test along with the option.
        /// </summary>
        public LicenseImportOption ImportOption
        {
            get { return importOption; }
            set
            {
                importOption = value;

                OnPropertyChanged(nameof(ImportOption));
                OnPropertyChanged(nameof(CanOk));
            }
        }

        public string SubscriptionSerial
        {
            get { return subscriptionSerial; }
            set
            {
                if (value == subscriptionSerial)
                {
                    //  Nothing to change.
                    return;
                }

                subscriptionSerial = value;
                OnPropertyChanged(nameof(SubscriptionSerial));
                OnPropertyChanged(nameof(CanOk));
            }
        }

        public string SubscriptionSecretKey
        {
            get { return subscriptionSecretKey; }
            set
            {
                if (value == subscriptionSecretKey)
                {
                    //  Nothing to change.
                    return;
                }

                subscriptionSecretKey = value;
                OnPropertyChanged(nameof(SubscriptionSecretKey));
                OnPropertyChanged(nameof(CanOk));
            }
        }

        public bool IsLocalSubscriptionServer
        {
            get { return isLocalSubscriptionServer; }
            set
            {
                if (value == isLocalSubscriptionServer)
                {
                    //  Nothing to change.
                    return;
                }

                isLocalSubscriptionServer = value;
                OnPropertyChanged(nameof(IsLocalSubscriptionServer));
                OnPropertyChanged(nameof(CanOk));
            }
        }

        public string LocalSubscriptionServerAddress
        {
            get { return localSubscriptionServerAddress; }
            set
            {
                if (value == localSubscriptionServerAddress)
                {
                    //  Nothing to change.
                    return;
                }

                localSubscriptionServerAddress = value;
                OnPropertyChanged(nameof(LocalSubscriptionServerAddress));
                OnPropertyChanged(nameof(CanOk));
            }
        }

        public string LicenseFilePath
        {
            get { return licenseFilePath; }
            private set
            {
                if (value == licenseFilePath)
                {
                    //  Nothing to change.
                    return;
                }

                licenseFilePath = value;
                OnPropertyChanged(nameof(LicenseFilePath));
                OnPropertyChanged(nameof(CanOk));
            }
        }

        public string LicenseServerAddress
        {
            get { return licenseServerAddress; }

            set
            {
                // Null or blank input is dropped and the previous address is kept, so clearing the
                // box leaves the last address as the one CanOk and Import use.
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }

                if (value == licenseServerAddress)
                {
                    //  Nothing to change.
                    return;
                }

                licenseServerAddress = value;
                OnPropertyChanged(nameof(LicenseServerAddress));
                OnPropertyChanged(nameof(CanOk));
            }
        }

        public DelegateCommand OpenFileCommand { get; }

        /// <summary>
        /// The dialog's OK: imports the chosen licence through the licence client. A licence the
        /// client refuses ends in its exception, which the caller shows.
        /// </summary>
        public void Import()
        {
            switch (ImportOption)
            {
                case LicenseImportOption.File:
                    LicenseManager.Instance.ImportLicense(LicenseFilePath);
                    break;
                case LicenseImportOption.Offline:
                    // The activated file is validated first, and a refusal is raised with the
                    // importer's reason. Only an accepted check result is passed on to replace the
                    // current licence.
                    var importer = Factory.Resolve<IActivatedLicenseImporter>();
                    var check = importer.ValidateActivatedLicenseFile(ActivatedLicenseFilePath, false);
                    if (!check.IsAccepted)
                    {
                        throw new LicenseValidationException(check.Reason);
                    }

                    importer.ReplaceWithActivatedLicense(check, null);
                    break;
                case LicenseImportOption.Server:
                    // The request is registered at the licence server once; its id is kept so a
                    // second OK asks for the same request's licence.
                    LicenseManager.Instance.ImportActivatedLicenseFromLocalServer(LicenseServerAddress, () => serverRequestId, id => serverRequestId = id, string.Empty);
                    break;
                case LicenseImportOption.Subscription:
                    // The subscription is kept first: the licence client reads its server from the
                    // settings. A seat that is not assigned ends in the status as the refusal.
                    var keyHash = SubscriptionSecretKey.ToHash().ToBase64String();
                    ((Settings1)Settings).SaveSubscription(ImportOption, SubscriptionSerial, keyHash, IsLocalSubscriptionServer, LocalSubscriptionServerAddress);
                    // The serial and the key hash are sent, not the raw key. Any status other than
                    // Assigned becomes the exception message through its enum name.
                    var status = LicenseManager.Instance.ReserveSubscriptionSeat(SubscriptionSerial, keyHash);
                    if (status != SeatAssignmentStatus.Assigned)
                    {
                        throw new LicenseActivationException(status.ToString());
                    }

                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            //  Nothing to dispose.
        }

        /// <summary>
        /// Builds an activation request and writes a readme and the request file into the offline
        /// activation folder, creating the folder if it is missing. It then passes the request file
        /// to explorer.exe. A failure at any step is shown and logged instead of thrown, so the
        /// command does not raise to its caller.
        /// </summary>
        private void CreateActivationRequest()
        {
            try
            {
                var request = LicenseManager.Instance.CreateRequest(false, string.Empty);
                var outputDirectory = Camera.Common.Extensions.GetFullPath(Theme.LicenseDialog_OfflineActivationFolderPath);
                if (!Directory.Exists(outputDirectory))
                {
                    Directory.CreateDirectory(outputDirectory);
                }

                var filePath = Path.Combine(outputDirectory, "ReadmeOfflineActivation.txt");
                // WriteAllText replaces an existing readme, so each request rewrites it.
                File.WriteAllText(filePath, Theme.OfflineActivationReadmeFileText, Encoding.UTF8);

                // A blank PC name becomes "unknown". The file name joins the PC name, the current
                // local time in the standard format and the setup id; for a PC named PC1 it reads
                // PC1_ <time>_<setup id>.dat.
                var pcName = String.IsNullOrWhiteSpace(request.PcName) ? "unknown" : request.PcName.TrimExtraSymbols();
                var filePath2 = Path.Combine(outputDirectory, $"{pcName}_"
                    + $" {DateTime.Now.ToString(Core.StdDateTimeFormat)}_"
                    + $"{request.SetupId}.dat");

                request.SaveToFile(filePath2, null, true, 3, 10000);

                Process.Start("explorer.exe", filePath2);

            }
            catch (Exception exception)
            {
                ShowAndLogError(exception);
            }
        }

        private bool IsFilePathValid(string filePath)
        {
            // File.Exists gives false for null, empty or missing paths, which is what keeps OK off
            // until an existing file is picked.
            return File.Exists(filePath);
        }

        private void SetupFilePath(bool isActivatedFile)
        {
            var dialog = new OpenFileDialog();
            dialog.Multiselect = false;
            dialog.Filter = isActivatedFile ? Theme.LicenseDialog_OpenFileFilter : Theme.LicenseDialog_FileFilter;

            // ShowDialog returns a nullable bool. Cancelling or closing gives false or null, and
            // the current path then stays as it was.
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                if (isActivatedFile)
                {
                    ActivatedLicenseFilePath = dialog.FileName;
                }
                else
                {
                    LicenseFilePath = dialog.FileName;
                }
            }
        }
    }
}
