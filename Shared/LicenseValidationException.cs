/*
 * Exception for license validation failures.
 */
using System;

namespace Shared
{
    public class LicenseValidationException : Exception
    {
        /// <summary>
        /// The parameterless constructor uses ModifiedStrings.Invalid_Signature as its message; the
        /// other constructors pass their arguments on to Exception.
        /// </summary>
        public LicenseValidationException()
            : base(ModifiedStrings.Invalid_Signature)
        {

        }

        public LicenseValidationException(string message)
            : base(message)
        {

        }

        public LicenseValidationException(string message, Exception inner)
            : base(message, inner)
        {

        }
    }
}
