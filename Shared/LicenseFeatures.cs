/*
 * Bit flags for license features; zero means none, and flags combine with OR.
 */
using System;

namespace Shared
{
    [Flags]
    public enum LicenseFeatures
    {
        Unused = 0,
        SingleMediaSource = 1,
        IgnoreDeviceId = 2
    }
}
