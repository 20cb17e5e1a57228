/*
 * Tests the Windows-auth config builder against a live Kerberos KDC. Two tests feed scripted
 * console answers through AnswerAndValidate, which runs the builder's input step and then its
 * validate-and-export step, and check that a failure leaves the output folder empty. The third
 * test writes the Kerberos files directly and proves the keytab works by running kinit with it.
 */
using System.Diagnostics;

using InstallerCommon.Utils;

using LookerPreInstallationTool.Localization;

using Xunit;

namespace LookerPreInstallationTool.Tests
{
    /// <summary>
    /// Runs against the KDC that tests/run.sh starts: realm LOCALHOST, with one test user.
    /// </summary>
    public class WinAuthConfigBuilderTests
    {
        private const string Username = "testuser";
        private const string Password = "Test-Passw0rd";

        [Fact]
        public void GoodCredentialsWriteNothingWhenTheDatabaseDoesNotAnswer()
        {
            var outputPath = TestHelpers.NewTempFolder();

            // The empty domain is asked for again.
            var (result, errorMessage, printed) = AnswerAndValidate(outputPath, "db.invalid", "insights", "", "localhost", Username, Password);

            Assert.False(result);
            Assert.Contains(StringResources.WinAuthDbDomainValidationFailedMsg, printed);
            Assert.Contains($"{StringResources.WinAuthDbConnectionValidationFailedMsg} {errorMessage}", printed);
            // An empty folder shows nothing was exported. The non-recursive delete below would
            // also throw if any file remained.
            Assert.Empty(Directory.GetFileSystemEntries(outputPath));
            Directory.Delete(outputPath);
        }

        [Fact]
        public void KerberosFilesGiveAKeytabThatKinitAccepts()
        {
            var outputPath = TestHelpers.NewTempFolder();

            FileUtils.WriteKerberosFiles("localhost", Username, Password, 10, outputPath);

            Assert.Contains("default_realm = LOCALHOST", File.ReadAllText(Path.Combine(outputPath, "krb5.conf")));
            // With -k -t, kinit authenticates from the keytab instead of a password, so exit code
            // 0 shows that the KDC accepts the written key.
            var kinit = new ProcessStartInfo("kinit", new[] { "-k", "-t", Path.Combine(outputPath, "krb5.keytab"), $"{Username}@LOCALHOST" })
            {
                // Points kinit at the generated krb5.conf and at a ticket cache inside the temp
                // folder. The recursive delete then removes that cache as well.
                Environment =
                {
                    ["KRB5_CONFIG"] = Path.Combine(outputPath, "krb5.conf"),
                    ["KRB5CCNAME"] = $"FILE:{Path.Combine(outputPath, "ccache")}"
                }
            };
            using var process = Process.Start(kinit)!;
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            Directory.Delete(outputPath, true);
        }

        [Fact]
        public void WrongPasswordFailsTheCredentialCheckAndWritesNothing()
        {
            var outputPath = TestHelpers.NewTempFolder();

            // The domain is valid here, so only five answers are needed.
            var (result, errorMessage, _) = AnswerAndValidate(outputPath, "localhost", "insights", "localhost", Username, "wrong-password");

            Assert.False(result);
            Assert.Equal(StringResources.WinAuthUnableToValidateCredentialsMsg, errorMessage);
            Assert.Empty(Directory.GetFileSystemEntries(outputPath));
            Directory.Delete(outputPath);
        }

        /// <summary>
        /// Answers the builder's questions with the lines, then validates and exports.
        /// </summary>
        private static (bool Result, string ErrorMessage, string Printed) AnswerAndValidate(string outputPath, params string[] lines)
        {
            var builder = new WinAuthConfigBuilder(TestHelpers.Logger, outputPath);
            var result = true;
            var errorMessage = string.Empty;
            // Both builder calls run inside one console session, so the printed text covers
            // prompts and validation messages alike.
            var printed = TestHelpers.WithConsole(lines, () =>
            {
                builder.GetAndCheckWinAuthConfigInput();
                result = builder.ValidateAndExportKerberosFiles(out errorMessage);
            });
            return (result, errorMessage, printed);
        }
    }
}
