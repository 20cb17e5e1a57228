using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

using InstallerCommon.Exceptions;

using Microsoft.Data.SqlClient;

namespace InstallerCommon.Utils
{
    public static class ValidationUtils
    {
        private static readonly Regex HostnameRegex = new(@"^(?=.{1,253}$)[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?)*$");

        /// <summary>
        /// Letters, digits, hyphens and dots only, so the name is safe inside single quotes in a
        /// shell file.
        /// </summary>
        public static bool IsHostnameValid([NotNullWhen(true)] string? hostname)
        {
            return hostname != null && HostnameRegex.IsMatch(hostname);
        }

        /// <summary>
        /// Checks the credentials with MIT Kerberos in a temp folder of its own: krb5.conf, kinit
        /// with the password, a keytab from ktutil, then kinit with that keytab. Each failed step
        /// throws a KerberosValidationException of its type.
        /// </summary>
        public static bool ValidateInsightsDbWindowsAuthParameters(string username, string password, string domain, int ticketLifetimeHours)
        {
            var workPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var principal = $"{username}@{domain.ToUpperInvariant()}";
            try
            {
                try
                {
                    FileUtils.WriteKrb5Conf(domain, ticketLifetimeHours, workPath);
                }
                catch (Exception ex)
                {
                    throw new KerberosValidationException(KerberosValidationExceptionType.ConfigGenerationFailed, "Failed to write krb5.conf.", ex);
                }

                var environment = FileUtils.KerberosEnvironment(workPath);
                var result = ProcessUtils.Run("kinit", new[] { principal }, $"{password}\n", environment);
                if (result.ExitCode != 0)
                {
                    throw new KerberosValidationException(KerberosValidationExceptionType.ValidationFailed, $"kinit {principal} failed: {result.Error}");
                }

                string keytabPath;
                try
                {
                    keytabPath = FileUtils.WriteKeytab(domain, username, password, workPath);
                }
                catch (Exception ex)
                {
                    throw new KerberosValidationException(KerberosValidationExceptionType.KeytabGenerationFailed, "Failed to write the keytab.", ex);
                }

                result = ProcessUtils.Run("kinit", new[] { "-k", "-t", keytabPath, principal }, null, environment);
                if (result.ExitCode != 0)
                {
                    throw new KerberosValidationException(KerberosValidationExceptionType.KeytabValidationFailed, $"kinit -k {principal} failed: {result.Error}");
                }
                return true;
            }
            finally
            {
                // The folder holds a key made from the password.
                if (Directory.Exists(workPath))
                {
                    Directory.Delete(workPath, true);
                }
            }
        }

        public static bool ValidateInsightsDbConnectionString(string connectionString, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                using var connection = new SqlConnection(connectionString);
                connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
    }
}
