using System;
using System.ComponentModel;
using Shared;

namespace Camera.Common
{
    /// <summary>
    /// The licence provider of the classes marked <c>[LicenseProvider(typeof(AppLicenseProvider))]</c>:
    /// System.ComponentModel.LicenseManager.Validate grants them a <see cref="DeskCameraLicense"/>
    /// only while the program's licence state is <see cref="LicenseState.Ok"/>, and throws
    /// <see cref="LicenseException"/> otherwise.
    /// </summary>
    public class AppLicenseProvider : LicenseProvider
    {
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            var status = LicenseManager.Instance.LicenseStatus;
            if (status != null && status.State == LicenseState.Ok && status.CurrentLicense != null)
            {
                return new DeskCameraLicense(status.CurrentLicense);
            }
            if (allowExceptions)
            {
                throw new LicenseException(type, instance);
            }
            return null;
        }
    }
}
