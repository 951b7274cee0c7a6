/*
 * Applies a submitted ONVIF user list to the camera's user storage and reports the outcome in an
 * OnvifUsersPutResult. It stops early when the camera is suspended for a shared instance, when the
 * instance mode vetoes the operation, or when the users combiner is not a CameraUsersCombiner.
 * Otherwise it matches submitted names against stored users without regard to case, and carries
 * over service ids and the managed-USB flag for kept users. It treats one omitted managed-USB user
 * plus one new name as a rename, and rejects new users without passwords or other omitted
 * managed-USB users before anything is saved. A snapshot is attached only after a save attempt or
 * a caught exception, not on early returns.
 */
using System;
using Camera.UI.LocalControl;
using System.Windows;
using System.Collections.Generic;
using Camera.Common;
using Camera.UI.View;
using System.Windows.Input;
using Camera.UI.ViewModel;
using Shared;
using System.Windows.Threading;
using System.Linq;
using FirstFloor.ModernUI.Windows.Controls;
using Microsoft.Win32;



namespace Camera.UI.ViewModel
{
    internal partial class CameraLauncherViewModel : ViewModelBase
    {
        private OnvifUsersPutResult ApplyOnvifUsersCore(OnvifUsersInput input)
        {
            var result = new OnvifUsersPutResult();
            var settings = Settings;
            // With no settings the mode falls back to PerUser; the suspension check below runs
            // regardless of mode.
            var mode = settings == null ? CameraInstanceMode.PerUser : GetCameraInstanceMode(settings);
            if (isSuspendedForSharedCameraInstance)
            {
                result.Suspended = true;
                result.Error = "Camera is suspended for a shared camera instance";
                result.Reason = "suspended-for-shared-camera-instance";
                return result;
            }

            if (IsOnvifUsersVetoed(mode))
            {
                result.Vetoed = true;
                result.Reason = "mode-not-applicable-pending-contract";
                return result;
            }

            // Any other combiner type casts to null and is reported as unavailable storage, with
            // nothing saved.
            var combiner = UsersCombiner as CameraUsersCombiner;
            if (combiner == null)
            {
                result.Unconfirmed = true;
                result.Error = "Camera users storage is unavailable";
                result.Reason = "guard-web-storage-unavailable";
                result.Durability = "not-saved";
                return result;
            }

            try
            {
                // Indexing works on a copy of the stored list and skips null entries and null
                // usernames; among names differing only in case, the last one wins.
                var existing = combiner.Users == null ? new List<CameraUser>() : new List<CameraUser>(combiner.Users);
                var existingByUsername = new Dictionary<string, CameraUser>(StringComparer.OrdinalIgnoreCase);
                foreach (var user in existing)
                {
                    if (user != null && user.Username != null)
                    {
                        existingByUsername[user.Username] = user;
                    }
                }

                var submitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in input.Users)
                {
                    if (item.Username != null)
                    {
                        submitted.Add(item.Username);
                    }
                }

                // These managed-USB users are left out of the request, so each is either the
                // source of a rename or a reason to reject the request.
                var managedUsbOmitted = new List<CameraUser>();
                foreach (var user in existing)
                {
                    if (user != null && user.Username != null && IsManagedUsbUser(user) && !submitted.Contains(user.Username))
                    {
                        managedUsbOmitted.Add(user);
                    }
                }

                var addedInput = new List<OnvifUserInputItem>();
                foreach (var itemInput in input.Users)
                {
                    if (itemInput.Username != null && !existingByUsername.ContainsKey(itemInput.Username))
                    {
                        addedInput.Add(itemInput);
                    }
                }

                CameraUser renamedUser = null;
                OnvifUserInputItem renameInput = null;
                // Example: stored {cam, usb1}, submitted {cam, usb2}. Here usb1 is omitted and
                // usb2 is new, so usb2 inherits usb1's id, level and USB flag. With two omitted or
                // two new names there is no rename, and the omission check below rejects the
                // request.
                if (managedUsbOmitted.Count == 1 && addedInput.Count == 1)
                {
                    renameInput = addedInput[0];
                    renamedUser = managedUsbOmitted[0];
                }

                var users = new List<CameraUser>(input.Users.Count);
                var submittedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in input.Users)
                {
                    var hadExisting = existingByUsername.TryGetValue(item.Username, out var old);
                    var isRename = !hadExisting && ReferenceEquals(item, renameInput);
                    string id;
                    // The id comes from the submitted password if there is one, then the existing
                    // user's service id, then the renamed user's id. A new name with none of these
                    // ends the whole request as a bad request before saving.
                    if (item.HasPassword)
                    {
                        id = item.Password;
                    }
                    else if (hadExisting)
                    {
                        id = GetUserServiceId(old);
                    }
                    else if (isRename)
                    {
                        id = GetUserServiceId(renamedUser);
                    }
                    else
                    {
                        result.BadRequest = true;
                        result.Error = string.Concat("Password required for new user ", item.Username, ".");
                        result.Reason = "password-required-for-new-user";
                        return result;
                    }

                    var managedUsb = hadExisting ? IsManagedUsbUser(old) : (isRename ? IsManagedUsbUser(renamedUser) : false);
                    // A renamed user keeps the old level and ignores the submitted UserLevel;
                    // every other entry, existing ones included, takes the submitted level.
                    var level = isRename ? GetUserLevel(renamedUser) : item.UserLevel;
                    users.Add(NewUser(item.Username, id, level, managedUsb));
                    submittedNames.Add(item.Username);
                }

                // Omitting any managed-USB user other than the rename source aborts before saving.
                // Omitted users that are not managed-USB are simply left out of the saved list.
                foreach (var pair in existingByUsername)
                {
                    if (pair.Value != null
                        && IsManagedUsbUser(pair.Value)
                        && !submittedNames.Contains(pair.Key)
                        && !ReferenceEquals(pair.Value, renamedUser))
                    {
                        result.BadRequest = true;
                        result.Error = string.Concat("Omission of existing user ", pair.Value.Username, " is not supported by the public ONVIF GetUsers/SetUsers contract");
                        result.Reason = "existing-user-omitted";
                        return result;
                    }
                }

                combiner.SetUsers(users);
                // A save that cannot be confirmed as persisted is reported as unconfirmed rather
                // than as an error.
                if (!combiner.LastSavePersisted)
                {
                    result.Unconfirmed = true;
                    result.Reason = "result-status-unavailable";
                    result.Durability = "not-confirmed";
                }
                else
                {
                    result.Durability = "saved";
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown while building or saving the list are logged and reported as
                // not saved, and the snapshot is still built afterwards.
                Log.Error("CameraLauncher: Apply ONVIF users failed", ex);
                result.Unconfirmed = true;
                result.Error = "Guard Web users storage is unavailable";
                result.Reason = "guard-web-storage-unavailable";
                result.Durability = "not-saved";
            }
            result.Snapshot = BuildOnvifUsersSnapshot();
            return result;
        }

        public GuardClient GuardClient { get; private set; } = new GuardClient();
    }
}
