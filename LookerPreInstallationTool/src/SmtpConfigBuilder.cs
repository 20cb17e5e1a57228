/*
 * Collects SMTP settings from the console, proves them by sending one test message, and writes
 * them as indented JSON to smtpConfig.json in the output folder. GetAndCheckSmtpConfigInput fills
 * the shared SmtpConfig field through loops that reprompt until each value passes its check.
 * ValidateAndExportSmtpConfig then reads that same field and calls ValidateSmtpConfig to attempt a
 * real send, saving the file only if the send succeeds. Calling the export before the input step
 * validates whatever a fresh SmtpConfig holds. Failures come back as a false result with a message
 * in an out parameter rather than as thrown exceptions.
 */
using InstallerCommon.LookerContext;
using InstallerCommon.Logging;
using InstallerCommon.Utils;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using LookerPreInstallationTool.Localization;

namespace LookerPreInstallationTool
{
    /// <summary>
    /// Each instance holds one SmtpConfig, so a builder gathers and exports a single configuration.
    /// </summary>
    public class SmtpConfigBuilder
    {
        private readonly ICommandLineLogger _logger;
        private readonly string _outputPath;
        /// <summary>
        /// Written by the input method and read by validation and serialization; it is never
        /// replaced after construction.
        /// </summary>
        private readonly SmtpConfig _smtpConfig;
        /// <summary>
        /// The output path is stored unchecked and is only used when the file is written.
        /// </summary>
        public SmtpConfigBuilder(ICommandLineLogger logger, string outputPath)
        {
            _logger = logger;
            _outputPath = outputPath;
            _smtpConfig = new SmtpConfig();
        }
        /// <summary>
        /// Returns true only when the test send succeeded and the file was written. On a failed
        /// send, errorMessage holds the text chosen by ValidateSmtpConfig; on an exception here, it
        /// is replaced with the exception text.
        /// </summary>
        public bool ValidateAndExportSmtpConfig(out string errorMessage)
        {
            try
            {
                if (ValidateSmtpConfig(out errorMessage))
                {
                    string jsonString = JsonConvert.SerializeObject(_smtpConfig, Formatting.Indented);
                    string filePath = Path.Combine(_outputPath, "smtpConfig.json");
                    FileUtils.DeleteFileIfExists(filePath);
                    FileUtils.SaveFileToPath(filePath, jsonString);
                }
                else
                {
                    // The logged line is generic, while the specific reason stays in errorMessage
                    // for the caller.
                    _logger.Log("The SMTP Validation failed.", Severity.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Covers serialization and file errors after a successful send, so a false result
                // here can follow a test email that was already accepted.
                errorMessage = string.Format("ValidateAndExportSmtpConfig failed due to {0}, output file name: '{1}'.",
                    ex.ToString(), "smtpConfig.json");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every prompt loops until its check passes, so the method returns only once host, port,
        /// sender, username, password and the TLS choice are set; the loops offer no way to cancel.
        /// </summary>
        public void GetAndCheckSmtpConfigInput()
        {
            Console.WriteLine(StringResources.PromptMsgSmtpServer ?? "");
            while (true)
            {
                var smtpServer = CommandLineUtils.ReadLineWithPrompt();
                if (ValidationUtils.IsHostnameValid(smtpServer))
                {
                    _smtpConfig.Config.Host = smtpServer;
                    break;
                }
                else
                {
                    Console.WriteLine($"{StringResources.SmtpServerValidationFailedMsg} {StringResources.PromptMsgPleaseTryAgain}");
                }
            }

            Console.WriteLine(StringResources.PromptMsgSmtpPort ?? "");
            while (true)
            {
                var portNumberStr = CommandLineUtils.ReadLineWithPrompt();
                // The input must parse as an integer and pass IsPortValid; "abc" fails the parse
                // and reprompts without reaching the port check, because && short-circuits.
                if (int.TryParse(portNumberStr, out var portNumber)
                    && ValidationUtils.IsPortValid(portNumber))
                {
                    // Stored as text, so ValidateSmtpConfig has to parse it back into an int.
                    _smtpConfig.Config.Port = portNumber.ToString();
                    break;
                }
                else
                {
                    Console.WriteLine($"{StringResources.SmtpPortValidationFailed} {StringResources.PromptMsgPleaseTryAgain}");
                }
            }

            Console.WriteLine(StringResources.PromptMsgSmtpSenderEmail ?? "");
            while (true)
            {
                var senderEmail = CommandLineUtils.ReadLineWithPrompt();
                if (ValidationUtils.IsEmailAddressValid(senderEmail))
                {
                    _smtpConfig.Config.FromEmail = senderEmail;
                    break;
                }
                else
                {
                    Console.WriteLine($"{StringResources.SmtpSenderEmailValidationFailed} {StringResources.PromptMsgPleaseTryAgain}");
                }
            }

            Console.WriteLine(StringResources.PromptMsgSmtpUsername ?? "");
            while (true)
            {
                var userName = CommandLineUtils.ReadLineWithPrompt();
                // Only null or empty input is rejected, so a username of spaces is accepted.
                if (!string.IsNullOrEmpty(userName))
                {
                    _smtpConfig.Config.Username = userName;
                    break;
                }
                else
                {
                    Console.WriteLine($"{StringResources.SmtpUsernameValidationFailedMsg} {StringResources.PromptMsgPleaseTryAgain}");
                }
            }

            Console.WriteLine(StringResources.PromptMsgSmtpPassword ?? "");
            while (true)
            {
                // ReadPassword is used here instead of ReadLineWithPrompt, with the same non-empty
                // rule.
                var password = CommandLineUtils.ReadPassword();
                if (!string.IsNullOrEmpty(password))
                {
                    _smtpConfig.Config.Password = password;
                    break;
                }
                else
                {
                    Console.WriteLine($"{StringResources.SmtpPasswordInvalidMsg} {StringResources.PromptMsgPleaseTryAgain}");
                }
            }

            Console.WriteLine(StringResources.PromptMsgSmtpTlsEnable + " ([Y]es/[N]o):");
            _smtpConfig.Config.EnableTlsSsl = CommandLineUtils.ReadYesNoWithPrompt();

            // With TLS off, the method returns here and TlsSslVersion keeps whatever value it
            // already had.
            if (!_smtpConfig.Config.EnableTlsSsl)
            {
                return;
            }

            Console.WriteLine(StringResources.PromptMsgSmtpTlsVersion ?? "");
            while (true)
            {
                Console.WriteLine("  [1] TLSv1_1");
                Console.WriteLine("  [2] TLSv1_2");
                Console.WriteLine("  [3] SSLv23");
                Console.WriteLine($"{StringResources.PromptMsgSmtpTlsVersionSelection} [1 - 3]");

                var tlsSslVersion = CommandLineUtils.ReadLineWithPrompt();
                // Only the exact strings "1", "2" or "3" are accepted; anything else prints the
                // error and shows the menu again.
                if (tlsSslVersion == "1" || tlsSslVersion == "2" || tlsSslVersion == "3")
                {
                    // Maps the menu digit to the version name saved in the JSON, so "2" becomes
                    // "TLSv1_2". The test send does not use this name and only toggles EnableSsl.
                    _smtpConfig.Config.TlsSslVersion = tlsSslVersion switch
                    {
                        "1" => "TLSv1_1",
                        "2" => "TLSv1_2",
                        "3" => "SSLv23",
                        _ => string.Empty,
                    };
                    break;
                }
                else
                {
                    Console.WriteLine($"{StringResources.SmtpTlsVersionSelectionErrorMsg} {StringResources.PromptMsgPleaseTryAgain}");
                }
            }
        }

        /// <summary>
        /// Proves the settings by sending a real message with them. It returns true with an empty
        /// errorMessage on success, otherwise false with a message, having already printed the
        /// outcome to the console.
        /// </summary>
        private bool ValidateSmtpConfig(out string errorMessage)
        {
            try
            {
                string smtpHost = _smtpConfig.Config.Host;
                string fromEmail = _smtpConfig.Config.FromEmail;
                // If Port was never set, the parse fails and smtpPort is 0; assigning 0 to
                // SmtpClient.Port throws, which lands in the general catch below.
                int.TryParse(_smtpConfig.Config.Port, out var smtpPort);
                string userName = _smtpConfig.Config.Username;
                string password = _smtpConfig.Config.Password;
                bool isTls = _smtpConfig.Config.EnableTlsSsl;

                // Written without a newline so the outcome text finishes the same console line;
                // the SMTP failure branch prefixes "\n" to start a fresh line.
                Console.Write(StringResources.SmtpValidationStartMsg ?? "");

                // Timeout is in milliseconds, so an unreachable server fails after about five
                // seconds instead of the 100-second default.
                SmtpClient smtpClient = new(smtpHost)
                {
                    Port = smtpPort,
                    UseDefaultCredentials = false,
                    Timeout = 5000,
                    Credentials = new NetworkCredential(userName, password),
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    DeliveryFormat = SmtpDeliveryFormat.SevenBit,
                    PickupDirectoryLocation = null,
                    EnableSsl = isTls,
                    TargetName = null
                };
                // MailAddress throws FormatException for a malformed sender, and the general catch
                // reports it.
                MailMessage message = new MailMessage()
                {
                    From = new MailAddress(fromEmail),
                    Sender = null,
                    Priority = MailPriority.Normal,
                    DeliveryNotificationOptions = DeliveryNotificationOptions.None,
                    Subject = "UiPath Insights Test Email",
                    SubjectEncoding = null,
                    HeadersEncoding = null,
                    Body = "This is a testing email from UiPath Insights Installer",
                    BodyEncoding = null,
                    BodyTransferEncoding = System.Net.Mime.TransferEncoding.QuotedPrintable,
                    IsBodyHtml = false,
                };
                // The recipient is fixed; the check rests on the server accepting the message, not
                // on anyone reading it.
                message.To.Add("smtp-validation@calrazo.com");
                smtpClient.Send(message);
                errorMessage = string.Empty;
                Console.WriteLine(StringResources.SmtpValidationSuccessMsg ?? "");
                return true;
            }
            catch (SmtpException ex)
            {
                // Translates five known status codes into localized messages; any other code falls
                // back to the generic validation failure text.
                errorMessage = ex.StatusCode switch
                {
                    SmtpStatusCode.GeneralFailure => StringResources.SmtpHostCannotFoundError,
                    SmtpStatusCode.ServiceNotAvailable => StringResources.SmtpServiceNotAvailable,
                    SmtpStatusCode.LocalErrorInProcessing => StringResources.SmtpLocalErrorInProcessing,
                    SmtpStatusCode.ClientNotPermitted => StringResources.ClientNotPermitted,
                    SmtpStatusCode.MustIssueStartTlsFirst => StringResources.SmtpMustIssueStartTlsFirst,
                    _ => StringResources.SmtpValidationFailedMsg,
                };
                Console.WriteLine("\n" + errorMessage);
                // The full exception goes to the log, while the user sees only the mapped text.
                _logger.Log($"Error Message: {ex}", Severity.Error);
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(StringResources.SmtpValidationFailedMsg ?? "");
                // Unlike the SMTP branch, this one puts the full exception text into errorMessage
                // and does not log it here.
                errorMessage = $"Error Message: {ex}";
                return false;
            }
        }

    }
}
