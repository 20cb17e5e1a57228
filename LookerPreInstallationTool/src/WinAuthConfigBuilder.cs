/*
 * Collects Windows authentication settings for the database from the console and turns them into
 * Kerberos files for Looker. GetAndCheckWinAuthConfigInput fills a single WindowsAuthConfig held
 * by the instance, and ValidateAndExportKerberosFiles then reads it, so the two must be called in
 * that order. Validation runs in three stages: a credential check, a database connection test and
 * Kerberos file writing. It stops at the first failure.
 */
using InstallerCommon.Exceptions;
using InstallerCommon.Logging;
using InstallerCommon.LookerContext;
using InstallerCommon.Utils;
using LookerPreInstallationTool.Localization;

namespace LookerPreInstallationTool
{
    internal class WinAuthConfigBuilder
    {
        private readonly ICommandLineLogger _logger;

        private readonly string _outputPath;

        /// <summary>
        /// Shared state between the two public methods; each call to GetAndCheckWinAuthConfigInput
        /// overwrites its five entered fields.
        /// </summary>
        private readonly WindowsAuthConfig _windowsAuthConfig;

        public WinAuthConfigBuilder(ICommandLineLogger logger, string outputPath)
        {
            _logger = logger;
            _outputPath = outputPath;

            // The config starts empty, and its fields are filled only by
            // GetAndCheckWinAuthConfigInput.
            _windowsAuthConfig = new WindowsAuthConfig();
        }

        /// <summary>
        /// Asks for database host, database name, domain, user name and password in that order,
        /// repeating each prompt until a non-empty answer is given. No answer is checked beyond
        /// that.
        /// </summary>
        public void GetAndCheckWinAuthConfigInput()
        {
            string? input;

            _logger.PrintAndLog(StringResources.PromptMsgWinAuthDbHostname);
            while (true)
            {
                input = Utils.GetInput(_logger);
                if (!string.IsNullOrEmpty(input))
                {
                    _windowsAuthConfig.DbHost = input;
                    break;
                }
                _logger.PrintAndLog($"{StringResources.WinAuthDbHostnameValidationFailedMsg} {StringResources.PromptMsgPleaseTryAgain}");
            }

            _logger.PrintAndLog(StringResources.PromptMsgWinAuthDbName);
            while (true)
            {
                input = Utils.GetInput(_logger);
                if (!string.IsNullOrEmpty(input))
                {
                    _windowsAuthConfig.DbName = input;
                    break;
                }
                _logger.PrintAndLog($"{StringResources.WinAuthDbNameValidationFailedMsg} {StringResources.PromptMsgPleaseTryAgain}");
            }

            _logger.PrintAndLog(StringResources.PromptMsgWinAuthDbDomain);
            while (true)
            {
                input = Utils.GetInput(_logger);
                if (!string.IsNullOrEmpty(input))
                {
                    // The domain is stored upper-cased, so corp.example becomes CORP.EXAMPLE,
                    // which is the form passed to both validation and Kerberos file writing.
                    _windowsAuthConfig.Domain = input.ToUpper();
                    break;
                }
                _logger.PrintAndLog($"{StringResources.WinAuthDbDomainValidationFailedMsg} {StringResources.PromptMsgPleaseTryAgain}");
            }

            _logger.PrintAndLog(StringResources.PromptMsgWinAuthDbUsername);
            while (true)
            {
                input = Utils.GetInput(_logger);
                if (!string.IsNullOrEmpty(input))
                {
                    _windowsAuthConfig.Username = input;
                    break;
                }
                _logger.PrintAndLog($"{StringResources.WinAuthDbUsernameValidationFailedMsg} {StringResources.PromptMsgPleaseTryAgain}");
            }

            _logger.PrintAndLog(StringResources.PromptMsgWinAuthDbPassword);
            while (true)
            {
                // The password is read through ReadPassword rather than Utils.GetInput, so that
                // helper doesn't copy it into the debug log.
                input = CommandLineUtils.ReadPassword();
                if (!string.IsNullOrEmpty(input))
                {
                    _windowsAuthConfig.Password = input;
                    break;
                }
                _logger.PrintAndLog($"{StringResources.WinAuthDbPasswordValidationFailedMsg} {StringResources.PromptMsgPleaseTryAgain}");
            }
        }

        /// <summary>
        /// Returns true only when the credential check, the database connection test and the
        /// Kerberos file writing all succeed. errorMessage is set for credential and connection
        /// failures.
        /// </summary>
        public bool ValidateAndExportKerberosFiles(out string errorMessage)
        {
            errorMessage = string.Empty;

            // validate WinAuth parameters
            try
            {
                // The null-forgiving operators rely on GetAndCheckWinAuthConfigInput having run
                // first. TicketLifetimeHours and ConnectionString are never set in this class, so
                // they come from WindowsAuthConfig itself. A plain false result returns with
                // errorMessage still empty.
                if (!ValidationUtils.ValidateInsightsDbWindowsAuthParameters(
                    _windowsAuthConfig.Username!,
                    _windowsAuthConfig.Password!,
                    _windowsAuthConfig.Domain!,
                    _windowsAuthConfig.TicketLifetimeHours)
                )
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (ex is KerberosValidationException kerberosException)
                {
                    // Each KerberosValidationException stage maps to its own localized message.
                    // Unknown stages and other exceptions get the generic message pointing to the
                    // logs.
                    errorMessage = kerberosException.ExceptionType switch
                    {
                        KerberosValidationExceptionType.ConfigGenerationFailed => StringResources.WinAuthUnableToConstructKerberosConfigMsg,
                        KerberosValidationExceptionType.ValidationFailed => StringResources.WinAuthUnableToValidateCredentialsMsg,
                        KerberosValidationExceptionType.KeytabGenerationFailed => StringResources.WinAuthUnableToConstructKerberosKeytabMsg,
                        KerberosValidationExceptionType.KeytabValidationFailed => StringResources.WinAuthUnableToValidateKerberosKeytabMsg,
                        _ => StringResources.SomethingWentWrongMsg + " " + StringResources.CheckLogsMsg
                    };
                }
                else
                {
                    errorMessage = $"{StringResources.SomethingWentWrongMsg} {StringResources.CheckLogsMsg}";
                }
                // The full exception goes only to the debug log; the caller shows and logs the
                // message.
                _logger.Log($"{errorMessage} {ex}", Severity.Debug);
                return false;
            }

            // connect Insights DB to validate Windows Auth user
            try
            {
                // A failed connection is reported through the result and the out value, and then
                // no Kerberos files are written.
                if (!ValidationUtils.ValidateInsightsDbConnectionString(_windowsAuthConfig.ConnectionString!, out errorMessage))
                {
                    _logger.PrintAndLog($"{StringResources.WinAuthDbConnectionValidationFailedMsg} {errorMessage}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // If the check throws, errorMessage holds whatever it had at that point, and the
                // exception itself goes only to the debug log.
                _logger.PrintAndLog($"{StringResources.WinAuthDbConnectionValidationFailedMsg} {errorMessage}");

                _logger.Log($"{ex}", Severity.Debug);
                return false;
            }

            // Kerberos generation
            try
            {
                // Files are written into the output folder so they end up in the zip. A failure
                // here is only logged and leaves errorMessage empty.
                FileUtils.WriteKerberosFiles(
                    _windowsAuthConfig.Domain!,
                    _windowsAuthConfig.Username!,
                    _windowsAuthConfig.Password!,
                    _windowsAuthConfig.TicketLifetimeHours,
                    _outputPath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Log("Failed to generate Kerberos configuration for Looker", Severity.Debug);
                _logger.Log($"{ex}", Severity.Debug);
                return false;
            }
        }
    }
}
