/*
 * Checks the pure predicates of `FooterUnlockRules`. Each check starts from an argument set that
 * passes and changes one argument at a time, so every false result traces back to a single
 * condition.
 */
using Camera.Common;
using Camera.UI.ViewModel;
using Shared;
using Xunit;

namespace Camera.UI.Screens.Tests
{
    public class FooterUnlockRulesTests
    {
        [Fact]
        public void GateOpensOnlyWhileUnlockedUnlicensedWithSettingsAndNoCloseRequest()
        {
            // Baseline that opens the gate: first flag true, no licence, Settings page, no close
            // request. Each following line changes exactly one of these.
            Assert.True(FooterUnlockRules.LockGateOpen(true, LicenseState.NoLicense, AppPage.Settings, false));
            Assert.False(FooterUnlockRules.LockGateOpen(false, LicenseState.NoLicense, AppPage.Settings, false));
            Assert.False(FooterUnlockRules.LockGateOpen(true, LicenseState.Ok, AppPage.Settings, false));
            Assert.False(FooterUnlockRules.LockGateOpen(true, LicenseState.NoLicense, AppPage.None, false));
            Assert.False(FooterUnlockRules.LockGateOpen(true, LicenseState.NoLicense, AppPage.Settings, true));
        }

        [Fact]
        public void ManagedModeShowsExactlyOneOfLinkAndTagAndTheLinkWorksOnlyWhenNothingIsBusy()
        {
            var managed = CameraInstanceMode.ManagedPerUser;

            // In managed mode the link and the tag depend on the last argument: true shows the
            // link, false shows the tag, never both.
            Assert.True(FooterUnlockRules.ShowUnlockLink(managed, true, false, true));
            Assert.False(FooterUnlockRules.ShowLockedTag(managed, true, false, true));
            Assert.False(FooterUnlockRules.ShowUnlockLink(managed, true, false, false));
            Assert.True(FooterUnlockRules.ShowLockedTag(managed, true, false, false));
            // In `OneBox` mode with all flags false the locked tag is hidden.
            Assert.False(FooterUnlockRules.ShowLockedTag(CameraInstanceMode.OneBox, false, false, false));

            // These two calls differ only in the last flag; setting it to true stops the unlock.
            Assert.True(FooterUnlockRules.CanUnlockFromFooter(managed, true, true, false, false));
            Assert.False(FooterUnlockRules.CanUnlockFromFooter(managed, true, true, false, true));
            // In `PerUser` mode the lock cannot be toggled with these flags.
            Assert.False(FooterUnlockRules.CanToggleLock(CameraInstanceMode.PerUser, true, false));
        }
    }
}
