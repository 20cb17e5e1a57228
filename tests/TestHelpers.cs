using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using InstallerCommon.Logging;

using Xunit;

// The tests share the console, environment variables and the user's certificate store.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LookerPreInstallationTool.Tests
{
    internal static class TestHelpers
    {
        public static readonly ICommandLineLogger Logger = new CommandLineLogger(false, "LookerPreInstallationTool.Tests");

        /// <summary>
        /// The name has a space, as the paths under many Windows user profiles do.
        /// </summary>
        public static string NewTempFolder()
        {
            return Directory.CreateTempSubdirectory("looker tests ").FullName;
        }

        /// <summary>
        /// Runs the action with the lines as console input and returns what it printed.
        /// </summary>
        public static string WithConsole(IEnumerable<string> lines, Action action)
        {
            var (input, output) = (Console.In, Console.Out);
            var printed = new StringWriter();
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            Console.SetOut(printed);
            try
            {
                action();
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
            }
            return printed.ToString();
        }

        public static X509Certificate2 CreateCertificate(string subjectName, string? dnsName = null, params X509Extension[] extensions)
        {
            var request = new CertificateRequest($"CN={subjectName}", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (dnsName != null)
            {
                var alternativeNames = new SubjectAlternativeNameBuilder();
                alternativeNames.AddDnsName(dnsName);
                request.CertificateExtensions.Add(alternativeNames.Build());
            }
            foreach (var extension in extensions)
            {
                request.CertificateExtensions.Add(extension);
            }
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        }

        /// <summary>
        /// Adds the certificate to the current user's My store, where the tool looks off Windows,
        /// for the length of the action.
        /// </summary>
        public static void WithCertificateInStore(X509Certificate2 certificate, Action action)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                action();
            }
            finally
            {
                store.Remove(certificate);
            }
        }
    }
}
