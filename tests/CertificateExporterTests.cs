/*
 * Tests the certificate step through the exporter's interactive lookup and through the host-name
 * rule it relies on. Console input is scripted with WithConsole, certificates are made self-signed
 * on the fly, and each exporter test checks that a refused certificate leaves the output folder
 * empty.
 */
using System.Security.Cryptography.X509Certificates;

using LookerPreInstallationTool.Localization;

using UiPath.CertificateUtils;

using Microsoft.Extensions.Logging.Abstractions;

using Xunit;

namespace LookerPreInstallationTool.Tests
{
    public class CertificateExporterTests
    {
        [Fact]
        public void UnknownCertificateIsReportedAndTheUserMayGiveUp()
        {
            var outputPath = TestHelpers.NewTempFolder();
            var exporter = new CertificateExporter(TestHelpers.Logger, outputPath, "looker.example.test");
            bool result = true;

            // The first line is looked up as a thumbprint or subject and matches nothing; the "n"
            // then declines to try again.
            var printed = TestHelpers.WithConsole(new[] { "no-such-certificate", "n" }, () => result = exporter.GetAndValidateCertificate());

            Assert.False(result);
            Assert.Contains(string.Format(StringResources.CertNotFound, "no-such-certificate", StoreName.My), printed);
            Assert.Empty(Directory.GetFileSystemEntries(outputPath));
            Directory.Delete(outputPath);
        }

        [Fact]
        public void CertificateForAnotherHostIsRefused()
        {
            var outputPath = TestHelpers.NewTempFolder();
            // Both the common name and the alternative name give a host other than the one the
            // exporter is built for.
            var certificate = TestHelpers.CreateCertificate("other.example.test", "other.example.test");
            var exporter = new CertificateExporter(TestHelpers.Logger, outputPath, "looker.example.test");
            bool result = true;
            string printed = string.Empty;

            TestHelpers.WithCertificateInStore(certificate, () =>
                printed = TestHelpers.WithConsole(new[] { certificate.Thumbprint }, () => result = exporter.GetAndValidateCertificate()));

            Assert.False(result);
            Assert.Contains(StringResources.CertNotSupportHostname, printed);
            Assert.Empty(Directory.GetFileSystemEntries(outputPath));
            Directory.Delete(outputPath);
        }

        /// <summary>
        /// A wildcard counts only as the whole leftmost label and covers one label:
        /// "*.example.test" matches, while "*.test" would need two labels, "looker.*.test" puts it
        /// in the middle, and "*" and "*." have nothing after it. In the second row the alternative
        /// name alone is enough.
        /// </summary>
        [Theory]
        [InlineData("looker.example.test", null, true)]
        [InlineData("other.example.test", "looker.example.test", true)]
        [InlineData("*.example.test", null, true)]
        [InlineData("*.test", null, false)]
        [InlineData("looker.*.test", null, false)]
        [InlineData("*", null, false)]
        [InlineData("*.", null, false)]
        public void HostNameMustStandInTheCommonOrAnAlternativeName(string commonName, string? dnsName, bool valid)
        {
            var certificate = TestHelpers.CreateCertificate(commonName, dnsName);

            Assert.Equal(valid, SslCertificateValidator.IsValidCertificateForHostName(certificate, "looker.example.test", NullLogger.Instance));
        }
    }
}
