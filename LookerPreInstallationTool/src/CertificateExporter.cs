/*
 * Asks the user for a certificate in the local machine's personal store, checks it against the
 * Looker hostname and exports it as a PFX into the output folder. The lookup loops: each failed
 * lookup explains why and asks whether to retry, and declining ends with false. Once a certificate
 * is found, validation and export run once only. Any failure there is reported and also yields
 * false, so the caller decides whether to start over.
 */
using InstallerCommon.Exceptions;
using InstallerCommon.Utils;
using InstallerCommon.Logging;
using System.Security.Cryptography.X509Certificates;
using LookerPreInstallationTool.Localization;

namespace LookerPreInstallationTool
{
    internal class CertificateExporter
    {
        private readonly ICommandLineLogger _logger;
        private readonly string _outputPath;
        private readonly string _hostName;
        
        public CertificateExporter(ICommandLineLogger logger, string outputPath, string hostName)
        {
            _logger = logger;
            _outputPath = outputPath;
            _hostName = hostName;
        }

        public bool GetAndValidateCertificate()
        {
            string certInput;
            X509Certificate2 certificate;
            while (true)
            {
                _logger.PrintAndLog(StringResources.PromptMsgCertNameOrThumbprint);
                certInput = Utils.GetInput(_logger)!;

                try
                {
                    certificate = CertificateUtils.GetByThumbprintOrSubject(certInput, StoreLocation.LocalMachine, StoreName.My);
                }
                catch (Exception ex)
                {
                    _logger.Log($"Failed to get certificate: {ex}", Severity.Error);
                    string errMsg = string.Empty;
                    // An ArgumentException is reported as not found and a
                    // MultipleCertificatesException as ambiguous. Any other exception leaves
                    // errMsg empty, so only a blank line and the generic retry prompt are shown.
                    if (ex is ArgumentException)
                    {
                        errMsg = string.Format(StringResources.CertNotFound, certInput, StoreName.My);
                    }
                    else if (ex is MultipleCertificatesException)
                    {
                        errMsg = string.Format(StringResources.MultipleCerts, certInput, StoreName.My);
                    }
                    _logger.PrintAndLog(errMsg);

                    _logger.PrintAndLog($"{StringResources.CertGetFailedMsg} {StringResources.PromptMsgRetryCertValidation} ([Y]es/[N]o)");
                    if (Utils.GetBooleanInput(_logger))
                    {
                        continue;
                    }
                    return false;
                }
                // Reached only after a successful lookup, so certificate is definitely assigned
                // below.
                break;
            }

            try
            {
                // Validation runs before export, so a certificate that doesn't match the hostname
                // is never written out as a PFX.
                CertificateUtils.ValidateCertificate(certificate, _hostName);
                CertificateUtils.ExportPfxCertificate(certificate, _outputPath);
                _logger.PrintAndLog(StringResources.CertValidatedAndExported);
                return true;
            }
            catch (Exception ex)
            {
                var errMsg = string.Empty;

                if (ex is ArgumentException)
                {
                    errMsg = StringResources.CertNotSupportHostname;
                }
                else if (ex is ApplicationException)
                {
                    // ApplicationException cases are told apart by substrings of the exception
                    // message, so changing those messages in CertificateUtils changes which text
                    // the user sees. An unmatched message prints an empty line.
                    if (ex.Message.Contains("missing private key"))
                    {
                        errMsg = string.Format(StringResources.MissingPrivateKey, certificate.SubjectName.Name);
                    }
                    else if (ex.Message.Contains("SSL certificate"))
                    {
                        errMsg = string.Format(StringResources.InvalidSSLCert, certificate.SubjectName.Name);
                    }
                    else if (ex.Message.Contains("PFX"))
                    {
                        errMsg = string.Format(StringResources.PFXFailure, certificate.SubjectName.Name);
                    }
                }
                _logger.PrintAndLog(errMsg);

                _logger.PrintAndLog($"{StringResources.CertValidationFailed}. {StringResources.PromptMsgPleaseTryAgain}");
                _logger.Log($"Failed to validate certificate: {ex}", Severity.Error);
            }

            return false;
        }
    }
}
