using System.Security.Cryptography.X509Certificates;

using InstallerCommon.Exceptions;

using Microsoft.Extensions.Logging.Abstractions;

using UiPath.CertificateUtils;

namespace InstallerCommon.Utils
{
    public static class CertificateUtils
    {
        /// <summary>
        /// Matches the thumbprint first, then the subject name. None: ArgumentException; more
        /// than one: MultipleCertificatesException.
        /// </summary>
        public static X509Certificate2 GetByThumbprintOrSubject(string input, StoreLocation location, StoreName name)
        {
            // Stand-in: .NET off Windows has no LocalMachine My store, so the current user's
            // store of the same name is opened in its place.
            if (!OperatingSystem.IsWindows())
            {
                location = StoreLocation.CurrentUser;
            }

            using var store = new X509Store(name, location);
            store.Open(OpenFlags.ReadOnly);
            // Each read of store.Certificates loads the whole store again.
            var certificates = store.Certificates;
            var found = certificates.Find(X509FindType.FindByThumbprint, input, false);
            if (found.Count == 0)
            {
                found = certificates.Find(X509FindType.FindBySubjectName, input, false);
            }

            if (found.Count == 0)
            {
                throw new ArgumentException($"No certificate {input} in store {location}\\{name}.", nameof(input));
            }
            if (found.Count > 1)
            {
                throw new MultipleCertificatesException($"{found.Count} certificates match {input} in store {location}\\{name}.");
            }
            return found[0];
        }

        public static void ValidateCertificate(X509Certificate2 certificate, string hostName)
        {
            if (!SslCertificateValidator.IsValidCertificateForHostName(certificate, hostName, NullLogger.Instance))
            {
                throw new ArgumentException($"The certificate does not cover the host name {hostName}.", nameof(hostName));
            }
            if (!certificate.HasPrivateKey)
            {
                throw new ApplicationException("The certificate is missing private key.");
            }
            if (DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter)
            {
                throw new ApplicationException($"The SSL certificate is valid only from {certificate.NotBefore} to {certificate.NotAfter}.");
            }
        }

        /// <summary>
        /// Writes the certificate with its key to outputPath as looker.pfx. It has no password of
        /// its own: the zip's password protects it.
        /// </summary>
        public static void ExportPfxCertificate(X509Certificate2 certificate, string outputPath)
        {
            try
            {
                FileUtils.CreateDirectoryIfNotExists(outputPath);
                File.WriteAllBytes(Path.Combine(outputPath, "looker.pfx"), certificate.Export(X509ContentType.Pfx));
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Failed to export the PFX certificate: {ex.Message}", ex);
            }
        }
    }
}
