/*
 * Turns seven bound values into the Visibility of a footer element, which is either the locked tag
 * or the unlock link. Convert reads the values in a fixed order and returns Collapsed at the first
 * one of the wrong type. It then asks FooterUnlockRules.LockGateOpen whether the licence gate is
 * open. That result, with the mode, options-page and launched flags, goes to ShowLockedTag or
 * ShowUnlockLink, chosen by the converter parameter. Conversion runs one way only.
 */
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

            // The seven values must come in FooterUnlockRules' order: mode, unlocked, licence state,
            // available pages, close requested, on the options application page, launched.
            if (values.Length < 7)
            {
                return Visibility.Collapsed;
            }

            // ReSharper disable once InconsistentNaming
            CameraInstanceMode ciMode;
            bool isUnlocked = false;
            LicenseState gateLicenseState;
            AppPage appPage;
            bool isCloseRequested;
            bool onOptionsApplicationPage = false;
            bool isLaunched = false;

            object obj;

            // Each value is checked before the next is read, so with a wrong first value the rest
            // are never examined.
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
            isUnlocked = (bool) obj;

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
            isCloseRequested = (bool) obj;

            obj = values[5];
            if (!(obj is bool))
            {
                return Visibility.Collapsed;
            }
            onOptionsApplicationPage = (bool) obj;

            obj = values[6];
            if (!(obj is bool))
            {
                return Visibility.Collapsed;
            }
            isLaunched = (bool) obj;

            // Unlocked, licence state, available pages and close requested reach the show rules
            // only through this one gate result.
            bool mpLicenseGateOpen = FooterUnlockRules.LockGateOpen(isUnlocked, gateLicenseState, appPage, isCloseRequested);

            // The converter parameter "tag", in any case, picks the locked tag; any other
            // parameter, including null, picks the unlock link.
            return TernaryBinder(parameter as string) ? Visibility.Visible : Visibility.Collapsed;

            // The local function can be called above its declaration. It captures the parsed
            // values, so the same inputs give both answers and only the parameter differs.
            bool TernaryBinder(string param)
            {
                return string.Equals(param, @"tag", StringComparison.OrdinalIgnoreCase)
                    ? FooterUnlockRules.ShowLockedTag(ciMode,
                        mpLicenseGateOpen,
                        onOptionsApplicationPage,
                        isLaunched)
                    : FooterUnlockRules.ShowUnlockLink(ciMode,
                        mpLicenseGateOpen,
                        onOptionsApplicationPage,
                        isLaunched);
            }
        }

        /// <summary>
        /// Any write-back from a binding reaches this throw, so the bindings that use this
        /// converter must stay one-way.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
