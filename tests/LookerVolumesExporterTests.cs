/*
 * Tests the volume backup through the docker command found on PATH, which reads a folder tree
 * named by DOCKER_STUB_ROOT; the constructor fills it with one running container, its two mounts
 * and the volumes' files. The export test reads the tar files back, the missing-volume test
 * deletes one volume first, and the password test encrypts a secret with PowerShell's
 * Protect-CmsMessage for the exporter to read. Dispose clears the variable and deletes both temp
 * folders; xUnit makes a new instance, and so fresh folders, for every test.
 */
using System.Formats.Tar;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using InstallerCommon.Utils;

using LookerPreInstallationTool.Localization;

using Xunit;

namespace LookerPreInstallationTool.Tests
{
    /// <summary>
    /// Runs through the real PowerShell and the Docker stand-in stubs/docker, both on PATH.
    /// </summary>
    public class LookerVolumesExporterTests : IDisposable
    {
        private readonly string _dockerRoot = TestHelpers.NewTempFolder();
        private readonly string _outputPath = TestHelpers.NewTempFolder();

        public LookerVolumesExporterTests()
        {
            var container = Path.Combine(_dockerRoot, "containers", "looker-container");
            Directory.CreateDirectory(container);
            File.WriteAllText(Path.Combine(container, "Id"), "0123456789ab");
            File.WriteAllText(Path.Combine(container, "Image"), "looker:test");
            File.WriteAllText(Path.Combine(container, "State.Status"), "running");
            // One mount per line, volume name then mount path; these paths are the prefixes the
            // tar entry names are checked against below.
            File.WriteAllText(Path.Combine(container, "mounts"), "looker_workdir /app/workdir\nlooker_lookerfiles /mnt/lookerfiles\n");
            Directory.CreateDirectory(Path.Combine(_dockerRoot, "volumes", "looker_workdir", ".db"));
            // A lock file beside the data, so the export test can check that it is left out of the
            // archive.
            File.WriteAllText(Path.Combine(_dockerRoot, "volumes", "looker_workdir", ".db", "looker.lck"), "lock");
            File.WriteAllText(Path.Combine(_dockerRoot, "volumes", "looker_workdir", ".db", "looker.script"), "data");
            Directory.CreateDirectory(Path.Combine(_dockerRoot, "volumes", "looker_lookerfiles"));
            File.WriteAllText(Path.Combine(_dockerRoot, "volumes", "looker_lookerfiles", "model.lkml"), "model");
            // Set on this process, the variable is inherited by the PowerShell and docker
            // processes the exporter starts.
            Environment.SetEnvironmentVariable("DOCKER_STUB_ROOT", _dockerRoot);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DOCKER_STUB_ROOT", null);
            Directory.Delete(_dockerRoot, true);
            Directory.Delete(_outputPath, true);
        }

        [Fact]
        public void ExportsBothVolumesAndRestartsTheContainer()
        {
            var exporter = new LookerVolumesExporter(TestHelpers.Logger, _outputPath);

            Assert.True(exporter.LookerVolumesExist());
            Assert.True(exporter.ExportLookerVolumes());

            var workdir = TarEntryNames(Path.Combine(_outputPath, "backup", "workdir.tar"));
            Assert.Contains("/app/workdir/.db/looker.script", workdir);
            Assert.DoesNotContain("/app/workdir/.db/looker.lck", workdir);
            Assert.Contains("/mnt/lookerfiles/model.lkml", TarEntryNames(Path.Combine(_outputPath, "backup", "lookerfiles.tar")));
            // The status file reads running again after the export, which the test takes as the
            // container having been restarted.
            Assert.Equal("running", File.ReadAllText(Path.Combine(_dockerRoot, "containers", "looker-container", "State.Status")).Trim());
        }

        [Fact]
        public void MissingVolumeIsReported()
        {
            Directory.Delete(Path.Combine(_dockerRoot, "volumes", "looker_lookerfiles"), true);
            var exporter = new LookerVolumesExporter(TestHelpers.Logger, _outputPath);
            var exist = true;

            // No lines are scripted; WithConsole is used here only to capture what is printed.
            var printed = TestHelpers.WithConsole(Array.Empty<string>(), () => exist = exporter.LookerVolumesExist());

            Assert.False(exist);
            Assert.Contains(StringResources.LookerVolumeLookerfilesNotExistsMsg, printed);
        }

        [Fact]
        public void ReadsThePasswordFromTheStoredSecret()
        {
            // The two extensions are what let the certificate serve as a Protect-CmsMessage
            // recipient.
            var documentEncryption = new OidCollection { new Oid("1.3.6.1.4.1.311.80.1") };
            var certificate = TestHelpers.CreateCertificate("looker-secret", null,
                new X509EnhancedKeyUsageExtension(documentEncryption, false),
                new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment, false));
            var certificatePath = Path.Combine(_outputPath, "secret.cer");
            File.WriteAllBytes(certificatePath, certificate.Export(X509ContentType.Cert));
            Directory.CreateDirectory(Path.Combine(_outputPath, "_insights"));
            var secretPath = Path.Combine(_outputPath, "_insights", "LookerSecret");
            // The secret is encrypted to the public .cer only; reading it needs the private key,
            // which the exporter can get only from the store copy added below.
            PowershellUtils.RunPowershellCmdAndGetOutput(PowershellUtils.GetPowershellPath(),
                $"Protect-CmsMessage -To '{certificatePath}' -Content 'LOOKER pwd=s3cr3t' -OutFile '{secretPath}'");
            var userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
            // The exporter is expected to find _insights\LookerSecret under the user profile, so
            // USERPROFILE is pointed at the output folder for the length of the call.
            Environment.SetEnvironmentVariable("USERPROFILE", _outputPath);
            var password = string.Empty;
            var result = false;

            try
            {
                TestHelpers.WithCertificateInStore(certificate, () =>
                    result = new LookerVolumesExporter(TestHelpers.Logger, _outputPath).GetLookerPassword(out password));
            }
            finally
            {
                Environment.SetEnvironmentVariable("USERPROFILE", userProfile);
            }

            Assert.True(result);
            Assert.Equal("s3cr3t", password);
        }

        private static List<string> TarEntryNames(string path)
        {
            var names = new List<string>();
            using var reader = new TarReader(File.OpenRead(path));
            // GetNextEntry returns null after the last entry, which ends the loop.
            while (reader.GetNextEntry() is { } entry)
            {
                names.Add(entry.Name);
            }
            return names;
        }
    }
}
