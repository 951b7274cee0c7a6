using System;
using System.Collections.Generic;
using System.IO;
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
            previousFolder = Camera.Common.Extensions.WorkingFolder;
            folder = Path.Combine(Path.GetTempPath(), "LicenseDialogTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Camera.Common.Extensions.WorkingFolder = folder;
        }

        public void Dispose()
        {
            Camera.Common.Extensions.WorkingFolder = previousFolder;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void OkIsOfferedOnlyForCompleteInputOfTheChosenOption()
        {
            var dialog = Create(out _);

            Assert.Equal(LicenseImportOption.File, dialog.ImportOption);
            Assert.False(dialog.CanOk);
            dialog.ImportOption = LicenseImportOption.Server;
            dialog.LicenseServerAddress = "http://127.0.0.1:9/";
            Assert.True(dialog.CanOk);

            dialog.ImportOption = LicenseImportOption.Subscription;
            dialog.SubscriptionSerial = "not a serial";
            dialog.SubscriptionSecretKey = "key";
            Assert.False(dialog.CanOk);
            dialog.SubscriptionSerial = Guid.NewGuid().ToString();
            Assert.True(dialog.CanOk);
            dialog.IsLocalSubscriptionServer = true;
            dialog.LocalSubscriptionServerAddress = "no address";
            Assert.False(dialog.CanOk);
        }

        [Fact]
        public void OkWithAnUntrustedActivatedLicenceEndsInTheClientsRefusal()
        {
            var dialog = Create(out var manager);
            var file = Path.Combine(folder, "activated.lic");
            File.WriteAllText(file, "garbage");
            dialog.ImportOption = LicenseImportOption.Offline;
            typeof(LicenseDialogViewModel).GetProperty(nameof(LicenseDialogViewModel.ActivatedLicenseFilePath)).SetValue(dialog, file);
            Assert.True(dialog.CanOk);

            var refusal = Assert.Throws<LicenseValidationException>(() => dialog.Import());

            Assert.Equal(manager.ValidateActivatedLicenseFile(file, false).Reason, refusal.Message);
            Assert.Equal(LicenseState.NoLicense, manager.LicenseStatus.State);
        }

        private static LicenseDialogViewModel Create(out LicenseManager manager)
        {
            var settings = new Mock<ICameraSettings>();
            settings.SetupGet(item => item.LicenseImportOption).Returns(LicenseImportOption.File);
            manager = (LicenseManager)Activator.CreateInstance(typeof(LicenseManager), nonPublic: true);
            manager.Initialize(settings.Object, "setup", new Dictionary<string, PublicKeysHolder>());
            return ScreenContainer.Create(settings.Object, manager).Resolve<LicenseDialogViewModel>();
        }
    }
}
