using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Camera.Common;
using Camera.UI.ViewModel;
using Shared;

namespace Camera.UI.Converters
{
    public class FooterLockStateConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Any missing, short or mistyped input hides the element, so a binding that is not yet
            // resolved shows neither hint.
            if (values == null)
            {
                return Visibility.Collapsed;
            }

            // The eight values must come in this order: mode, recording enabled, gate license
            // state, page, gate forced, demo delayed, delayed, demo simplified accounting.
            if (values.Length < 8)
            {
                return Visibility.Collapsed;
            }

            // ReSharper disable once InconsistentNaming
            CameraInstanceMode ciMode;
            bool isRecordingEnabled = false;
            LicenseState gateLicenseState;
            AppPage appPage;
            bool isGateForced;
            bool isDemoMpDelayed = false;
            bool isMpDelayed = false;
            bool isDemoSimplifiedAccounting = false;

            object obj;

            obj = values[0];
            if (!(obj is CameraInstanceMode))
            {
                return Visibility.Collapsed;
            }
            ciMode = (CameraInstanceMode) obj;

            obj = values[1];
            if (!(obj is bool))
            {
                return Visibility.Collapsed;
            }
            isRecordingEnabled = (bool) obj;

            obj = values[2];
            if (!(obj is LicenseState))
            {
                return Visibility.Collapsed;
            }
            gateLicenseState = (LicenseState) obj;

            obj = values[3];
            if (!(obj is AppPage))
            {
                return Visibility.Collapsed;
            }
            appPage = (AppPage) obj;

            obj = values[4];
            if (!(obj is bool))
            {
                return Visibility.Collapsed;
            }
            isGateForced = (bool) obj;

            obj = values[5];
            if (!(obj is bool))
            {
                return Visibility.Collapsed;
            }
            isDemoMpDelayed = (bool) obj;

            obj = values[6];
            if (!(obj is bool))
            {
                return Visibility.Collapsed;
            }
            isMpDelayed = (bool) obj;

            obj = values[7];
            if (!(obj is bool))
            {
                return Visibility.Collapsed;
            }
            isDemoSimplifiedAccounting = (bool)obj;

            bool mpLicenseGateOpen = FooterUnlockRules.LockGateOpen(isRecordingEnabled, gateLicenseState, appPage, isGateForced);
            // Counts as delayed only when both delay flags are set.
            bool mpDelayed = isDemoMpDelayed & isMpDelayed;

            // The converter parameter "tag", in any case, picks the locked tag; any other
            // parameter, including null, picks the unlock link.
            return TernaryBinder(parameter as string) ? Visibility.Visible : Visibility.Collapsed;

            bool TernaryBinder(string param)
            {
                return string.Equals(param, @"tag", StringComparison.OrdinalIgnoreCase)
                    ? FooterUnlockRules.ShowLockedTag(ciMode,
                        mpLicenseGateOpen,
                        mpDelayed,
                        isDemoSimplifiedAccounting)
                    : FooterUnlockRules.ShowUnlockLink(ciMode,
                        mpLicenseGateOpen,
                        mpDelayed,
                        isDemoSimplifiedAccounting);
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
