using System;

namespace Camera.Common
{
    /// <summary>
    /// Installs an activated licence file: the file is checked first, and only an accepted check
    /// replaces the installed licence.
    /// </summary>
    public interface IActivatedLicenseImporter
    {
        ActivatedLicenseCheck ValidateActivatedLicenseFile(string filePath, bool requireRenewal);

        /// <summary>
        /// Returns false when the same activation is already installed and nothing was written.
        /// </summary>
        bool ReplaceWithActivatedLicense(ActivatedLicenseCheck acceptedCheck, Action onInstalled);
    }
}
