/*
 * Exceptions the installer's checks throw: one when a certificate lookup matches several
 * certificates, and one for Kerberos checks whose ExceptionType tells callers which step failed.
 */
namespace InstallerCommon.Exceptions
{
    public class MultipleCertificatesException : Exception
    {
        public MultipleCertificatesException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One value per step of the Kerberos check, in the order the check runs them.
    /// </summary>
    public enum KerberosValidationExceptionType
    {
        ConfigGenerationFailed,
        ValidationFailed,
        KeytabGenerationFailed,
        KeytabValidationFailed
    }

    public class KerberosValidationException : Exception
    {
        public KerberosValidationExceptionType ExceptionType { get; }

        public KerberosValidationException(KerberosValidationExceptionType exceptionType, string message, Exception? innerException = null)
            : base(message, innerException)
        {
            ExceptionType = exceptionType;
        }
    }
}
