/*
 * Tests `LicenseDialogViewModel`: when OK is offered for each import option, and what `Import`
 * does with a bad activated licence and with a subscription whose server does not answer. The
 * constructor points `Extensions.WorkingFolder` at a fresh temporary folder, and `Dispose`
 * restores the old value and deletes that folder. The dialog and the licence manager write there,
 * and the third test reads the saved secret settings back from it. `Create` builds a private
 * `LicenseManager` through its non-public constructor, initialised from mocked settings with no
 * public keys, and resolves the dialog from `ScreenContainer`. The subscription test instead uses
 * `LicenseManager.Instance` and a `Settings1` created without its constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Camera.Common;
using Camera.UI.ViewModel;
using Moq;
using Shared;
using Xunit;
using Extensions = Camera.Common.Extensions;
using LicenseManager = Camera.Common.LicenseManager;

namespace Camera.UI.Screens.Tests
{
    public sealed class LicenseDialogTests : IDisposable
    {
        private readonly string folder;
        private readonly string previousFolder;

        public LicenseDialogTests()
        {
            // xUnit makes a new instance for each test, so each test gets its own GUID-named
            // folder and the previous static value to restore.
            previousFolder = Camera.Common.Extensions.WorkingFolder;
            folder = Path.Combine(Path.GetTempPath(), "LicenseDialogTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Camera.Common.Extensions.WorkingFolder = folder;
        }

        public void Dispose()
        {
            Camera.Common.Extensions.WorkingFolder = previousFolder;
            // The recursive delete also removes every file the dialog or manager wrote during the
            // test.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void OkIsOfferedOnlyForCompleteInputOfTheChosenOption()
        {
            var dialog = Create(out _);

            // The mocked setting makes `File` the starting option; no file has been chosen, so OK
            // is off.
            Assert.Equal(LicenseImportOption.File, dialog.ImportOption);
            Assert.False(dialog.CanOk);
            dialog.ImportOption = LicenseImportOption.Server;
            // The Server option only needs an address to enable OK.
            dialog.LicenseServerAddress = "http://127.0.0.1:9/";
            Assert.True(dialog.CanOk);

            dialog.ImportOption = LicenseImportOption.Subscription;
            // A serial that is not a GUID keeps OK off even with a key; a GUID string turns it on.
            dialog.SubscriptionSerial = "not a serial";
            dialog.SubscriptionSecretKey = "key";
            Assert.False(dialog.CanOk);
            dialog.SubscriptionSerial = Guid.NewGuid().ToString();
            Assert.True(dialog.CanOk);
            // Choosing a local subscription server also requires a usable address, so free text
            // disables OK again.
            dialog.IsLocalSubscriptionServer = true;
            dialog.LocalSubscriptionServerAddress = "no address";
            Assert.False(dialog.CanOk);
        }

        [Fact]
        public void OkWithAnUntrustedActivatedLicenceEndsInTheClientsRefusal()
        {
            var dialog = Create(out var manager);
            var file = Path.Combine(folder, "activated.lic");
            // The file exists but is not a licence, so validation must refuse it.
            File.WriteAllText(file, "garbage");
            dialog.ImportOption = LicenseImportOption.Offline;
            // The path property has no public setter, so reflection sets it the way picking a file
            // would.
            typeof(LicenseDialogViewModel).GetProperty(nameof(LicenseDialogViewModel.ActivatedLicenseFilePath)).SetValue(dialog, file);
            Assert.True(dialog.CanOk);

            // `Import` must surface the manager's own refusal as a `LicenseValidationException`.
            var refusal = Assert.Throws<LicenseValidationException>(() => dialog.Import());

            // Validating the same file again yields the reason text the dialog's exception
            // carries.
            Assert.Equal(manager.ValidateActivatedLicenseFile(file, false).Reason, refusal.Message);
            // The failed import leaves the private manager unlicensed.
            Assert.Equal(LicenseState.NoLicense, manager.LicenseStatus.State);
        }

        [Fact]
        public void SubscriptionOkKeepsTheSubscriptionAndAsksTheUnansweredServerForASeat()
        {
            // Settings1 loads its files with the WPF theme, so its licence settings are set here,
            // empty, for a shared instance (kept in the working folder).
            var settings = (Settings1)FormatterServices.GetUninitializedObject(typeof(Settings1));
            // The private `instanceSettings` and `secretSettings` fields are set directly;
            // `OneBox` mode makes it a shared instance.
            typeof(Settings1).GetField("instanceSettings", BindingFlags).SetValue(settings, new CameraInstanceSettings { Mode = CameraInstanceMode.OneBox });
            typeof(Settings1).GetField("secretSettings", BindingFlags).SetValue(settings, new LicenseSecretSettings());
            // No manager is passed to `ScreenContainer` here, and the assertions below read
            // `LicenseManager.Instance`, so the shared instance is the one initialised.
            LicenseManager.Instance.Initialize(settings, "setup", new Dictionary<string, PublicKeysHolder>());
            var dialog = ScreenContainer.Create(settings).Resolve<LicenseDialogViewModel>();
            var serial = Guid.NewGuid().ToString();
            dialog.ImportOption = LicenseImportOption.Subscription;
            dialog.SubscriptionSerial = serial;
            dialog.SubscriptionSecretKey = "key";
            dialog.IsLocalSubscriptionServer = true;
            dialog.LocalSubscriptionServerAddress = "http://127.0.0.1:9/";

            // The licence server of the test configuration is a closed port of this machine. Under
            // Mono the client already fails reading that configuration, as it looks the contract up
            // in every loaded assembly and the program's own needs WPF.
            var refusal = Assert.ThrowsAny<Exception>(() => dialog.Import());
            // The stack trace proves the failure happened inside the seat reservation, that is,
            // after the earlier import steps had run.
            Assert.Contains(nameof(LicenseManager.ReserveSubscriptionSeat), refusal.StackTrace);

            // The subscription settings must already be on disk in the working folder even though
            // the seat request failed.
            var saved = Constants.SecretSettingsFileName.GetFullPath().LoadFromFile<LicenseSecretSettings>();
            Assert.Equal(LicenseImportOption.Subscription, saved.LicenseImportOption);
            Assert.Equal(serial, saved.SubscriptionSerial);
            // The secret key is stored only as the Base64 MD5 hash of its UTF-8 bytes, never as
            // plain text.
            Assert.Equal(Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("key"))), saved.SubscriptionSecretKeyHash);
            Assert.True(saved.IsLocalSubscriptionServer);
            // The failed seat request leaves the shared manager unlicensed.
            Assert.Equal(LicenseState.NoLicense, LicenseManager.Instance.LicenseStatus.State);
        }

        /// <summary>
        /// Selects private instance fields, as used for the `Settings1` fields above.
        /// </summary>
        private const System.Reflection.BindingFlags BindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

        private static LicenseDialogViewModel Create(out LicenseManager manager)
        {
            var settings = new Mock<ICameraSettings>();
            settings.SetupGet(item => item.LicenseImportOption).Returns(LicenseImportOption.File);
            // The constructor is non-public; a separate instance keeps these tests from touching
            // `LicenseManager.Instance`.
            manager = (LicenseManager)Activator.CreateInstance(typeof(LicenseManager), nonPublic: true);
            manager.Initialize(settings.Object, "setup", new Dictionary<string, PublicKeysHolder>());
            // This overload passes the private manager to the container, so the dialog works
            // against it.
            return ScreenContainer.Create(settings.Object, manager).Resolve<LicenseDialogViewModel>();
        }
    }
}
