/*
 * Tests the licence manager when no supplier has public keys. Each test builds a manager
 * initialized with an empty key table and file import. It then loads, validates, imports, replaces
 * or activates a licence and checks that the state stays NoLicense. The constructor points
 * Extensions.WorkingFolder at a new temporary folder and Dispose restores the old value. Because
 * that setting is shared static state, parallel test runs are turned off for the assembly.
 * CreateLicense makes licences with a given supplier name and a fixed signature, and activates
 * them when asked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Extensions = Camera.Common.Extensions;
using LicenseManager = Camera.Common.LicenseManager;
using System.IO;
using System.Reflection;
using Camera.Common;
using Moq;
using Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Camera.Licence.Tests
{
    /// <summary>
    /// The licence check as the program meets it here: no supplier has public keys, so every
    /// licence is refused.
    /// </summary>
    public sealed class LicenceRefusalTests : IDisposable
    {
        /// <summary>
        /// folder is the working folder for this test, and previousFolder holds the value Dispose
        /// puts back.
        /// </summary>
        private readonly string folder;
        private readonly string previousFolder;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        public LicenceRefusalTests()
        {
            previousFolder = Extensions.WorkingFolder;
            folder = Path.Combine(Path.GetTempPath(), "LicenceTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Extensions.WorkingFolder = folder;
        }

        public void Dispose()
        {
            Extensions.WorkingFolder = previousFolder;
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData("missing")]
        [InlineData("garbage")]
        [InlineData("unknown supplier")]
        public void LicenceFileThatIsNotTrustedLeavesTheProgramUnlicensed(string content)
        {
            // The file the licence client loads its licence from.
            var licenseFile = Module1.db<string>(2023153603u).GetFullPath();
            // For "missing" nothing is written. The other two cases write unparsable text, or a
            // well-formed licence from a supplier with no keys.
            if (content == "garbage")
                File.WriteAllText(licenseFile, "<LicenseInformation>not a licence");
            if (content == "unknown supplier")
                CreateLicense("Unknown supplier", activated: false).SaveToFile(licenseFile);

            // The manager is created only after the file is in place, so its initialization meets
            // the file.
            var manager = CreateInitializedManager();

            Assert.Equal(LicenseState.NoLicense, manager.LicenseStatus.State);
            Assert.Null(manager.LicenseStatus.CurrentLicense);
        }

        [Theory]
        [InlineData("garbage", ActivatedLicenseRejection.Unreadable)]
        [InlineData("unknown supplier", ActivatedLicenseRejection.Signature)]
        public void ActivatedLicenceFileThatIsNotTrustedIsRefused(string content, ActivatedLicenseRejection rejection)
        {
            // The activated licence is checked from an explicit path in the test folder, not from
            // the client's own licence file.
            var file = Path.Combine(folder, "activated.lic");
            if (content == "garbage")
                File.WriteAllText(file, "garbage");
            if (content == "unknown supplier")
                new LicenseInformationWithTrustedDateTime(CreateLicense("Unknown supplier", activated: true), new TrustedDateTime(DateTime.UtcNow, "SERIAL-1")).SaveToFile(file);
            var manager = CreateInitializedManager();

            var check = manager.ValidateActivatedLicenseFile(file, requireRenewal: false);

            Assert.False(check.IsAccepted);
            Assert.Equal(rejection, check.Rejection);
            // The reason starts with the resource text for the rejection. For a signature failure
            // the supplier name follows it directly.
            Assert.StartsWith(rejection == ActivatedLicenseRejection.Unreadable
                                  ? Resources.LicenseManager_Validation_CantReadFile
                                  : Resources.LicenseManager_Validation_SignatureFailed + "Unknown supplier", check.Reason);
            // A refused check cannot be used to replace the licence: passing it throws
            // ArgumentException and the state stays NoLicense.
            Assert.Throws<ArgumentException>(() => manager.ReplaceWithActivatedLicense(check, null));
            Assert.Equal(LicenseState.NoLicense, manager.LicenseStatus.State);
        }

        [Fact]
        public void ImportedLicenceIsCheckedWithItsOwnSuppliersKeys()
        {
            // On a fresh install no verifier is left from an earlier load.
            var manager = CreateInitializedManager();
            var file = Path.Combine(folder, "import.lic");
            CreateLicense("Unknown supplier", activated: false).SaveToFile(file);

            // Import throws LicenseValidationException because no keys exist for the file's
            // supplier, and nothing is installed.
            Assert.Throws<LicenseValidationException>(() => manager.ImportLicense(file));
            Assert.Equal(LicenseState.NoLicense, manager.LicenseStatus.State);
        }

        [Fact]
        public void ReplacingIsNotBlockedByStatusHandlersAndStillRefusesAnUnknownSupplier()
        {
            // A running camera listens to status changes; the replacement goes ahead, reaches the
            // supplier check, rolls back and raises no change event.
            var manager = CreateInitializedManager();
            int changes = 0;
            // Counts LicenseStatusChanged events so the test can show that the rollback raises
            // none.
            manager.LicenseStatusChanged += (sender, e) => changes++;
            var license = new LicenseInformationWithTrustedDateTime(CreateLicense("Unknown supplier", activated: true), new TrustedDateTime(DateTime.UtcNow, "SERIAL-1"));
            // The check is built directly with rejection None and an empty reason, so
            // ReplaceWithActivatedLicense takes it as accepted.
            var check = new ActivatedLicenseCheck(ActivatedLicenseRejection.None, "", license);

            Assert.Throws<LicenseValidationException>(() => manager.ReplaceWithActivatedLicense(check, null));

            Assert.Equal(LicenseState.NoLicense, manager.LicenseStatus.State);
            Assert.Equal(0, changes);
        }

        /// <summary>
        /// Marked for AppLicenseProvider, so the System.ComponentModel licence framework asks that
        /// provider about this type.
        /// </summary>
        [LicenseProvider(typeof(AppLicenseProvider))]
        private sealed class LicensedComponent
        {
        }

        [Fact]
        public void AppLicenseProviderRefusesWhileTheProgramIsUnlicensed()
        {
            // Unlike the other tests, this one initializes the singleton LicenseManager.Instance
            // with no keys instead of a private instance.
            LicenseManager.Instance.Initialize(Settings(), "setup", new Dictionary<string, PublicKeysHolder>());
            Assert.Equal(LicenseState.NoLicense, LicenseManager.Instance.LicenseStatus.State);

            // The framework's Validate throws LicenseException when the provider grants no
            // licence, and IsValid returns false for the same type.
            Assert.Throws<LicenseException>(() => System.ComponentModel.LicenseManager.Validate(typeof(LicensedComponent), new LicensedComponent()));
            Assert.False(System.ComponentModel.LicenseManager.IsValid(typeof(LicensedComponent)));
        }

        [Fact]
        public void ActivationRequestToTheUnansweredServerEndsInTheClientsError()
        {
            // Behind the signature check: a licence accepted but not yet activated. The licence
            // server of the test configuration is a closed port of this machine.
            var manager = CreateInitializedManager();
            var license = CreateLicense("Supplier", activated: false);
            var notActivated = new LicenseStatus(license, LicenseState.NoActivation);
            // Sets the private licenseStatus field by reflection to a NoActivation status, a state
            // that loading with no supplier keys does not reach.
            typeof(LicenseManager).GetField("licenseStatus", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, notActivated);

            var ex = Assert.Throws<LicenseActivationException>(() => manager.ActivateLicense());

            // Either resource text is accepted as the message, which covers both ways the failed
            // request can be reported.
            Assert.Contains(ex.Message, new[] { Resources.LicenseManager_ProtocolError_CannotConnect, Resources.LicenseActivation_ServerEasyToUnderstandError });
            Assert.False(license.IsActivated);
            // After the failure the manager still holds the very same status object, and the
            // licence stays unactivated.
            Assert.Same(notActivated, manager.LicenseStatus);
        }

        private static LicenseManager CreateInitializedManager()
        {
            // Uses the non-public constructor so each test has its own manager instead of sharing
            // LicenseManager.Instance.
            var manager = (LicenseManager)Activator.CreateInstance(typeof(LicenseManager), nonPublic: true);
            // The empty dictionary means no supplier has public keys.
            manager.Initialize(Settings(), "setup", new Dictionary<string, PublicKeysHolder>());
            return manager;
        }

        private static ICameraSettings Settings()
        {
            // Only LicenseImportOption is set up, and it returns File. All other settings take
            // Moq's default values.
            var settings = new Mock<ICameraSettings>();
            settings.SetupGet(item => item.LicenseImportOption).Returns(LicenseImportOption.File);
            return settings.Object;
        }

        private static LicenseInformation CreateLicense(string supplier, bool activated)
        {
            // Every licence uses serial SERIAL-1, a term value of 365 and LicenseFeatures.Unused.
            var license = LicenseInformation.Create(supplier, false, "user@example.com", DateTime.UtcNow, LicenseFeatures.Unused, 365, "", "SERIAL-1", "");
            license.SetSignature(Convert.ToBase64String(new byte[64]));
            // The activation data repeats the serial and supplier name and the "setup" value the
            // managers are initialized with.
            if (activated)
                license.Activate(new ActivationData("device", "SERIAL-1", DateTime.UtcNow, supplier, "setup"));
            return license;
        }
    }
}
