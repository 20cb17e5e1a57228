/*
 * Runs the whole program end to end with scripted console answers, a generated certificate in the
 * store and no container engine, then opens the zip it wrote. The answers include rejected ones
 * before accepted ones, so the invalid-selection, zip-name and output-path messages must appear.
 * Checks cover the work folder being removed, each checked entry needing the password, and the
 * contents of LOOKER_ENV, the script and the PFX.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

using Ionic.Zip;

using LookerPreInstallationTool.Localization;

using Xunit;

namespace LookerPreInstallationTool.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void PacksCertificateEnvironmentAndScriptIntoAPasswordProtectedZip()
        {
            const string hostName = "looker.program.test";
            var zipFolder = TestHelpers.NewTempFolder();
            var zipPath = Path.Combine(zipFolder, "out", "looker.zip");
            var certificate = TestHelpers.CreateCertificate(hostName, hostName);
            string printed = string.Empty;

            // No Docker engine answers, so the volume question is not asked.
            Environment.SetEnvironmentVariable("DOCKER_STUB_ROOT", null);
            TestHelpers.WithCertificateInStore(certificate, () =>
            {
                printed = TestHelpers.WithConsole(
                    new[] { "y", "13", "1", hostName, certificate.Thumbprint, "n", "looker.txt", "relative.zip", zipPath, "y", "pa'ss", "pa'ss" },
                    // Console.ReadKey at the end cannot read redirected input.
                    () => Assert.Throws<InvalidOperationException>(() => Program.Main(new[] { "--verbose" })));
            });

            Assert.Contains("The selection is invalid", printed);
            Assert.Contains(StringResources.ZipfileNameInvalidMsg, printed);
            Assert.Contains(StringResources.OutputPathInvalidMsg, printed);
            Assert.Contains(string.Format(StringResources.ZipfileCreatedMsg, zipPath), printed);
            // With --verbose the program prints its work folder in an OutputPath line; the capture
            // is the part before the insights folder, which must be gone afterwards.
            var workFolder = Regex.Match(printed, @"OutputPath: (.*)[\\/]insights").Groups[1].Value;
            Assert.NotEmpty(workFolder);
            Assert.False(Directory.Exists(workFolder));

            using var zip = ZipFile.Read(zipPath);
            Assert.Equal(EncryptionAlgorithm.WinZipAes256, zip["insights/LOOKER_ENV"].Encryption);
            // Without the password the entry cannot be read; the quote in "pa'ss" also checks that
            // a quote survives the password prompt.
            Assert.Throws<BadPasswordException>(() => zip["insights/LOOKER_ENV"].Extract(Stream.Null));
            var environment = new MemoryStream();
            zip["insights/LOOKER_ENV"].ExtractWithPassword(environment, "pa'ss");
            // Exact equality also rules out a byte order mark, which GetString would keep as a
            // leading character.
            Assert.Equal($"export LOOKER_HOSTNAME='{hostName}'\n", System.Text.Encoding.UTF8.GetString(environment.ToArray()));
            var script = new MemoryStream();
            zip["insights/looker-initialization.sh"].ExtractWithPassword(script, "pa'ss");
            Assert.Contains("--absolute-names", System.Text.Encoding.UTF8.GetString(script.ToArray()));
            var pfx = new MemoryStream();
            zip["insights/looker.pfx"].ExtractWithPassword(pfx, "pa'ss");
            // A null password loads it, as the PFX has no password of its own.
            using var exported = X509CertificateLoader.LoadPkcs12(pfx.ToArray(), null);
            Assert.Equal(certificate.Thumbprint, exported.Thumbprint);
            Assert.True(exported.HasPrivateKey);
            Directory.Delete(zipFolder, true);
        }
    }
}
