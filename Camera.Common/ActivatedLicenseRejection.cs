namespace Camera.Common
{
    /// <summary>
    /// Why an activated licence file was refused by <see cref="LicenseManager.ValidateActivatedLicenseFile"/>.
    /// None means the file was accepted.
    /// </summary>
    public enum ActivatedLicenseRejection
    {
        None,
        Unreadable,
        NotActivated,
        Signature,
        TrustedDate,
        DeviceIdUnavailable,
        Activation,
        Expired,
        ShorterValidity
    }
}
