/*
 * Exception for activation failures. The parameterless form supplies a default not-activated
 * message.
 */
using System;

namespace Shared
{
    public class LicenseActivationException : Exception
    {
        public LicenseActivationException() : base("License not activated") { }
        public LicenseActivationException(string message) : base(message) { }
        public LicenseActivationException(string message, Exception inner) : base(message, inner) { }
    }
}
