using System.Text;

namespace InstallerCommon.Utils
{
    public static class FileUtils
    {
        public static void CreateDirectoryIfNotExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark, since LOOKER_ENV is sourced by a shell.
        /// </summary>
        public static void SaveFileToPath(string path, string text)
        {
            CreateDirectoryIfNotExists(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, text, new UTF8Encoding(false));
        }

        /// <summary>
        /// Writes krb5.conf and krb5.keytab for user@DOMAIN into outputPath.
        /// </summary>
        public static void WriteKerberosFiles(string domain, string username, string password, int ticketLifetimeHours, string outputPath)
        {
            WriteKrb5Conf(domain, ticketLifetimeHours, outputPath);
            WriteKeytab(domain, username, password, outputPath);
        }

        /// <summary>
        /// The realm is the domain, and its KDC the domain's own host name, since a Windows
        /// domain's DNS name resolves to its domain controllers.
        /// </summary>
        internal static string WriteKrb5Conf(string domain, int ticketLifetimeHours, string outputPath)
        {
            var realm = domain.ToUpperInvariant();
            var host = domain.ToLowerInvariant();
            var path = Path.Combine(outputPath, "krb5.conf");
            SaveFileToPath(path, string.Join("\n",
                "[libdefaults]",
                $"    default_realm = {realm}",
                $"    ticket_lifetime = {ticketLifetimeHours}h",
                "",
                "[realms]",
                $"    {realm} = {{",
                $"        kdc = {host}",
                "    }",
                "",
                "[domain_realm]",
                $"    .{host} = {realm}",
                $"    {host} = {realm}",
                ""));
            return path;
        }

        /// <summary>
        /// Has MIT Kerberos' ktutil derive the key of user@DOMAIN from the password. The
        /// krb5.conf of the same folder is used.
        /// </summary>
        internal static string WriteKeytab(string domain, string username, string password, string outputPath)
        {
            var path = Path.Combine(outputPath, "krb5.keytab");
            // ktutil appends to an existing keytab, so an earlier attempt's keys are removed.
            File.Delete(path);
            var commands = string.Join("\n",
                $"addent -password -p {username}@{domain.ToUpperInvariant()} -k 1 -e aes256-cts-hmac-sha1-96",
                password,
                $"wkt \"{path}\"",
                "quit",
                "");
            var result = ProcessUtils.Run("ktutil", Array.Empty<string>(), commands, KerberosEnvironment(outputPath));
            if (result.ExitCode != 0 || !File.Exists(path))
            {
                throw new ApplicationException($"ktutil could not write the keytab: {result.Error}");
            }
            return path;
        }

        /// <summary>
        /// Points MIT Kerberos at the krb5.conf and a ticket cache inside the given folder, never
        /// at the machine's own.
        /// </summary>
        internal static Dictionary<string, string> KerberosEnvironment(string path)
        {
            return new Dictionary<string, string>
            {
                ["KRB5_CONFIG"] = Path.Combine(path, "krb5.conf"),
                ["KRB5CCNAME"] = $"FILE:{Path.Combine(path, "krb5cc")}"
            };
        }
    }
}
