/*
 * Pure predicates that decide the footer's lock controls. LockGateOpen folds app state into one
 * gate flag, which the other methods take as input. The visibility and enable rules are built from
 * one another.
 */
namespace Camera.UI.ViewModel
{
	using Camera.Common;
	using Shared;
	internal static class FooterUnlockRules
	{
		internal static bool LockGateOpen(bool isUnlocked, LicenseState licenseState, AppPage availablePages, bool isCloseRequested)
		{
			// The gate is open only when unlocked, with no license, with the Settings flag set in
			// the page bitmask, and with no close pending.
			return isUnlocked && licenseState == LicenseState.NoLicense && (availablePages & AppPage.Settings) != 0 && !isCloseRequested;
		}
		internal static bool CanToggleLock(
			CameraInstanceMode mode, bool gateOpen, bool anythingBusy)
		{
			// PerUser mode can never toggle, whatever the gate or busy state.
			return mode != CameraInstanceMode.PerUser && gateOpen && !anythingBusy;
		}
		internal static bool ShowUnlockLink(CameraInstanceMode mode,
			bool gateOpen, bool onOptionsApplicationPage, bool isLaunched)
		{
			return mode == CameraInstanceMode.ManagedPerUser && gateOpen &&
				(onOptionsApplicationPage || isLaunched);
		}
		internal static bool ShowLockedTag(CameraInstanceMode mode,
			bool gateOpen, bool onOptionsApplicationPage, bool isLaunched)
		{
			// Within ManagedPerUser the tag is the complement of the link: with the gate closed,
			// the tag shows instead. Outside that mode neither shows.
			return mode == CameraInstanceMode.ManagedPerUser &&
				!ShowUnlockLink(mode, gateOpen, onOptionsApplicationPage, isLaunched);
		}
		internal static bool CanUnlockFromFooter(CameraInstanceMode mode,
			bool gateOpen, bool onOptionsApplicationPage, bool isLaunched, bool anythingBusy)
		{
			// The link can be visible yet disabled, for example in ManagedPerUser with an open
			// gate while something is busy.
			return ShowUnlockLink(mode, gateOpen, onOptionsApplicationPage, isLaunched) &&
				CanToggleLock(mode, gateOpen, anythingBusy);
		}
	}
}
