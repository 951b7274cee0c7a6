/*
 * Keeps the camera's user list in step across three places: the stored settings, a read-only
 * `Users` list, and an editable `UnsavedUsers` collection of `UiCameraUser` copies. The
 * constructor seeds the list from settings through `LoadUsers`. All changes pass through
 * `SetUsers`. It removes duplicates, puts fixed users first, and compares the result against the
 * current list. Only on a real difference does it save to settings, rebuild `UnsavedUsers` and
 * raise `UsersChanged`. `FlushUpdates` sends the edited copies back through that same path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Camera.Common;

namespace Camera.UI
{
    class CameraUsersCombiner : ICameraUsersCombiner
    {
        /// <summary>
        /// The concrete settings object, reached by casting the resolved `ICameraSettings`; users
        /// are read from and written to its `CameraUsers` property.
        /// </summary>
        readonly Settings1 cameraSettings;

        /// <summary>
        /// `SetUsers` swaps in a new list instead of editing this one; `volatile` makes every read
        /// see the latest reference.
        /// </summary>
        volatile IList<CameraUser> users;

        public CameraUsersCombiner(IFactory factory)
        {
            cameraSettings = (Settings1)factory.Resolve<ICameraSettings>();
            users = new List<CameraUser>();
            // Must exist before `LoadUsers` runs, because `SetUsers` clears and refills it.
            UnsavedUsers = new ObservableCollection<UiCameraUser>();
            LoadUsers();
        }

        public IList<CameraUser> Users => users;

        public ObservableCollection<UiCameraUser> UnsavedUsers { get; }

        internal bool LastSavePersisted => cameraSettings.LastCameraUsersSavePersisted;

        public void SetUsers(IList<CameraUser> newCameraUsers)
        {
            if (newCameraUsers != null)
            {
                // `Distinct` relies on `CameraUser`'s own equality. Ordering descending on a bool
                // puts true first, so `[x(not fixed), y(fixed)]` becomes `[y, x]`.
                var noDuplicateCameraUsers = newCameraUsers.Distinct()
                    // fixed users first
                    .OrderByDescending(item => item.IsFixed).ToArray();

                // A list with the same users in another order counts as unchanged, so nothing is
                // saved and no event fires.
                if (IsRequiredUpdatingUsers(noDuplicateCameraUsers))
                {
                    var newUsers = new List<CameraUser>(noDuplicateCameraUsers);
                    users = newUsers;

                    cameraSettings.CameraUsers = newUsers.ToArray();

                    // `Invoke` blocks until the UI thread has rebuilt the editable copies, so
                    // `UsersChanged` is raised only after `UnsavedUsers` matches the new list.
                    if (Application.Current.Dispatcher != null)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            UnsavedUsers.Clear();
                            noDuplicateCameraUsers.ToList().ForEach(item => UnsavedUsers.Add(new UiCameraUser(item)));
                        });
                    }

                    OnUsersChanged();
                }
            }
        }

        public void FlushUpdates()
        {
            // Edits to `UnsavedUsers` reach settings only here; they go through the same dedup and
            // comparison, so no-op edits save nothing.
            SetUsers(UnsavedUsers.Select(item => item.ToCameraUser()).ToArray());
        }

        public event EventHandler UsersChanged;

        public void LoadUsers()
        {
            if (cameraSettings.CameraUsers != null && cameraSettings.CameraUsers.Any())
            {
                SetUsers(cameraSettings.CameraUsers);
            }
            else
            {
                // With nothing stored, seeds one fixed administrator, which `SetUsers` then writes
                // back to settings.
                SetUsers(new[] { new CameraUser("admin", "admin", CameraUserLevel.Administrator, true) });
            }
        }

        protected virtual void OnUsersChanged()
        {
            UsersChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reports a change when the counts differ or some current user has no new user with the
        /// same name, ordinal-equal password, level and fixed flag. For example, current `[a, b]`
        /// and new `[a, c]` give true, because `b` has no match.
        /// </summary>
        bool IsRequiredUpdatingUsers(IList<CameraUser> newCameraUsers)
        {
            if (newCameraUsers == null)
                return false;

            var actualCameraUsers = users;

            if (actualCameraUsers == null)
                return true;

            if (actualCameraUsers.Count != newCameraUsers.Count)
                return true;

            return !actualCameraUsers.All(actual =>
                                         {
                                             return newCameraUsers.Any(newUser =>
                                                                       {
                                                                           return newUser.Username.IsEqual(actual.Username)
                                                                                  && string.Equals(
                                                                                      newUser.Password, actual.Password,
                                                                                      StringComparison.Ordinal)
                                                                                  && newUser.UserLevel == actual.UserLevel
                                                                                  && newUser.IsFixed == actual.IsFixed;
                                                                       });
                                         });
        }
    }
}
