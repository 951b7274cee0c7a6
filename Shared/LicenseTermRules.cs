/*
 * Static checks on license terms: whether a feature value has several flags, whether a term is
 * unlimited, and whether a term has run out.
 */
using System;

namespace Shared
{
    public static class LicenseTermRules
    {
        public const int UnlimitedUsageDays = 18250;

        public static bool HasMultipleFeatures(LicenseFeatures features)
        {
            // x & (x-1) clears the lowest set bit. For example, 3 & 2 = 2 gives true, 2 & 1 = 0
            // gives false, and 0 gives false.
            return ((int)features & ((int)features - 1)) != 0;
        }

        public static bool IsUnlimited(bool isTrial, int usageDays)
        {
            return !isTrial && usageDays == UnlimitedUsageDays;
        }

        public static bool IsPastTerm(DateTime activationDateUtc, int usageDays, DateTime nowUtc)
        {
            // The term counts as past at the exact instant it ends, not only after it.
            return activationDateUtc + TimeSpan.FromDays(usageDays) <= nowUtc;
        }
    }
}
