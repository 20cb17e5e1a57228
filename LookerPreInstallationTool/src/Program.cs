/*
 * Runs the interactive pre-installation tool. After an optional language choice, it collects the
 * Looker hostname and certificate, optional Windows authentication settings and an optional Looker
 * volume backup, writing every artifact under a timestamped temp folder. The hostname, certificate
 * and Windows authentication steps repeat until they succeed, while the volume backup can be
 * retried or abandoned. A LOOKER_ENV shell file built up along the way and a bundled
 * initialization script are added, then the folder is zipped, optionally with AES-256 encryption,
 * to a path the user picks. Any uncaught exception ends the run with return code 1, and packing
 * always waits for a key press before returning.
 */
using CommandLine;

using Ionic.Zip;

using InstallerCommon;
using InstallerCommon.Exceptions;
using InstallerCommon.Logging;
using InstallerCommon.LookerContext;
using InstallerCommon.Utils;

using Newtonsoft.Json.Linq;

using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LookerPreInstallationTool
{
    public class Program
    {
        /// <summary>
        /// Shown only in the second banner line.
        /// </summary>
        public const string LookerVersion = "2023.4.2";
        public const string DefaultProductVersion = "1.1";
        
        private const int ReturnCodeSuccess = 0;
        private const int ReturnCodeUnexpectedException = 1;

        /// <summary>
        /// Command-line options read by CommandLineParser; -v/--verbose is handed to the logger to
        /// turn on verbose output.
        /// </summary>
        public class PackerOptions
        {
            [Option(shortName: 'v', longName: "verbose", Required = false, HelpText = "Set output to verbose messages.")]
            public bool Verbose { get; set; }
        }

        private static int ExecutePacking(PackerOptions options)
        {
            Console.OutputEncoding = Encoding.UTF8;
            ICommandLineLogger logger = new CommandLineLogger(options.Verbose, "InsightsLookerPreInstallationTool");

            var version = Assembly.GetCallingAssembly().GetName().Version;
            string productVersion = version == null ? DefaultProductVersion : $"{version.Major}.{version.Minor}";
            CommandLineUtils.WriteLineInColor($"{Localization.StringResources.ProductName} {productVersion}", ConsoleColor.Cyan);
            CommandLineUtils.WriteLineInColor($"For UiPath Insights {LookerVersion}", ConsoleColor.DarkGray);
            logger.PrintAndLog("");

            // The same timestamp names both the temp work folder and the default zip file, so the
            // two can be matched up.
            var dateString = $"{DateTime.Now:yyyyMMddHHmmss}";
            var workPath = Path.Combine(Path.GetTempPath(), "Insights_Looker_" + dateString);
            // All exporters write under "insights", but the zip is built from workPath, so
            // "insights" becomes the top-level folder inside the archive.
            var outputPath = Path.Combine(workPath, "insights");
            logger.Log($"OutputPath: {outputPath}", Severity.Debug);

            try
            {
                // select the language
                CultureInfo[] cultureInfos = new CultureInfo[] {
                    new("en-US"), new("de-DE"), new("es-ES"), new("es-MX"),
                    new("fr-FR"), new("ja-JP"), new("ko-KR"), new("pt-BR"),
                    new("pt-PT"), new("ru-RU"), new("zh-Hans"), new("zh-Hant")
                };

                CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
                logger.PrintAndLog("Your current language: ");
                CommandLineUtils.WriteLineInColor(currentCulture.DisplayName!, ConsoleColor.Green);
                logger.PrintAndLog("Do you want to select another language: ([Y]es/[N]o)");
                if (Utils.GetBooleanInput(logger))
                {
                    logger.PrintAndLog("Please select your language:");
                    string? input;
                    while (true)
                    {
                        for (int i = 0; i < cultureInfos.Length; ++i)
                        {
                            logger.PrintAndLog($"  {i + 1} - {cultureInfos[i].DisplayName}");
                        }
                        input = Utils.GetInput(logger);
                        // An empty answer leaves the current language unchanged.
                        if (string.IsNullOrEmpty(input))
                        {
                            break;
                        }
                        // Choices are 1-based: input "3" selects cultureInfos[2], es-ES. Anything
                        // non-numeric or outside 1 to 12 reprints the list.
                        if (Int32.TryParse(input, out int selectedIndex) && selectedIndex > 0 && selectedIndex <= cultureInfos.Length)
                        {
                            // Both CurrentCulture and CurrentUICulture are switched on this
                            // thread, so localized resources read afterwards use the chosen
                            // language.
                            Thread.CurrentThread.CurrentCulture = cultureInfos[selectedIndex - 1];
                            Thread.CurrentThread.CurrentUICulture = cultureInfos[selectedIndex - 1];
                            logger.PrintAndLog($"{cultureInfos[selectedIndex - 1].DisplayName} is selected.");
                            break;
                        }
                        logger.PrintAndLog("");
                        logger.PrintAndLog($"The selection is invalid. Please select your language (1 - {cultureInfos.Length}):");
                    }
                }
                logger.PrintAndLog("");

                // get Looker hostname and validate & export cert
                string lookerHostname;
                // Loops until a valid hostname and an accepted certificate are both obtained. When
                // the user declines a certificate retry or validation fails, the hostname is asked
                // for again too.
                while (true)
                {
                    logger.PrintAndLog(Localization.StringResources.PromptMsgLookerHostname);
                    string? input = Utils.GetInput(logger);
                    if (ValidationUtils.IsHostnameValid(input))
                    {
                        lookerHostname = input;
                    }
                    else
                    {
                        logger.PrintAndLog($"{Localization.StringResources.LookerHostnameValidationFailedMsg} {Localization.StringResources.PromptMsgPleaseTryAgain}");
                        continue;
                    }
                    
                    logger.PrintAndLog(Localization.StringResources.GetAndValidateCertificateMsg);
                    // A new exporter per attempt binds the certificate check to the hostname just
                    // entered.
                    CertificateExporter certificateExporter = new CertificateExporter(logger, outputPath, lookerHostname);
                    if (certificateExporter.GetAndValidateCertificate())
                    {
                        break;
                    }
                }
                // LOOKER_ENV content starts with the hostname as a single-quoted shell export; a
                // password line may be appended later.
                string envContent = $"export LOOKER_HOSTNAME='{lookerHostname}'\n";
                logger.PrintAndLog("");


                // configure Windows authentication
                logger.PrintAndLog($"{Localization.StringResources.PromptMsgConfigWinAuth} ([Y]es/[N]o)");
                if (Utils.GetBooleanInput(logger))
                {
                    // One builder is reused across retries, so each round of prompts overwrites
                    // the previous answers before validating again. This loop ends only on
                    // success.
                    WinAuthConfigBuilder winAuthConfigBuilder = new WinAuthConfigBuilder(logger, outputPath);
                    while (true)
                    {
                        winAuthConfigBuilder.GetAndCheckWinAuthConfigInput();

                        if (winAuthConfigBuilder.ValidateAndExportKerberosFiles(out string errorMsg))
                        {
                            logger.PrintAndLog(Localization.StringResources.WinAuthValidationSuccessMsg);
                            break;
                        }
                        else
                        {
                            // errorMsg can be empty when validation fails without a mapped
                            // message, leaving only the retry prompt text.
                            logger.Log(errorMsg, Severity.Error);
                            logger.PrintAndLog($"{errorMsg}\n {Localization.StringResources.PromptMsgPleaseTryAgain}");
                        }
                    }
                }
                logger.PrintAndLog("");

                // export the Looker volumes
                var lookerVolumesExporter = new LookerVolumesExporter(logger, outputPath);
                // The backup is offered only when Docker, a Linux engine, the container and both
                // volumes are all present.
                if (lookerVolumesExporter.LookerVolumesExist())
                {
                    logger.PrintAndLog($"{Localization.StringResources.PromptMsgExportLookerVolumes} ([Y]es/[N]o)");
                    CommandLineUtils.WriteLineInColor(Localization.StringResources.LookerVolumesExportWarningMsg, ConsoleColor.Yellow);
                    if (Utils.GetBooleanInput(logger))
                    {
                        // The retry question is asked only after a failure; a success breaks out
                        // before it. Answering no leaves the export undone while packing
                        // continues.
                        do
                        {
                            bool exportFailed = false;

                            // get Looker password
                            if (lookerVolumesExporter.GetLookerPassword(out string lookerPassword))
                            {
                                // Each single quote becomes '\'' so the value survives shell
                                // single-quoting: it's is written as 'it'\''s'. envContent
                                // persists across retries, so each retry that gets the password
                                // appends another password line.
                                envContent += $"export LOOKER_PASSWORD='{lookerPassword.Replace("'", "'\\''")}'\n";
                                logger.PrintAndLog(Localization.StringResources.LookerPassExportedMsg);
                            } 
                            else
                            {
                                // Without the password, the volume export is skipped for this
                                // attempt.
                                exportFailed = true;
                                logger.Log(Localization.StringResources.LookerPassExportFailedMsg, Severity.Debug);
                                CommandLineUtils.WriteLineInColor(Localization.StringResources.LookerPassExportFailedMsg, ConsoleColor.Red);
                            }

                            // export the Looker volumes
                            if (!exportFailed && lookerVolumesExporter.ExportLookerVolumes())
                            {
                                logger.PrintAndLog(Localization.StringResources.LookerVolumesExportedMsg);
                            }
                            else
                            {
                                exportFailed = true;
                                logger.Log(Localization.StringResources.LookerVolumesExportFailedMsg, Severity.Debug);
                                CommandLineUtils.WriteLineInColor(Localization.StringResources.LookerVolumesExportFailedMsg, ConsoleColor.Red);
                            }

                            if (!exportFailed)
                            {
                                break;
                            }

                            logger.PrintAndLog($"{Localization.StringResources.PromptMsgRetryExportLookerVolumes} ([Y]es/[N]o)");
                        } while (Utils.GetBooleanInput(logger));
                    }
                }

                logger.PrintAndLog("");

                // save the LOOKER_ENV file and looker-initialization.sh
                FileUtils.SaveFileToPath(Path.Combine(outputPath, "LOOKER_ENV"), envContent);
                // The embedded script bytes are decoded with Encoding.Default, which is UTF-8 on
                // .NET Core and later.
                FileUtils.SaveFileToPath(Path.Join(outputPath, "looker-initialization.sh"), Encoding.Default.GetString(Properties.Resources.looker_init_script));

                // pack the output directory into a zip file
                var defaultZipFilePath = Path.Combine(Path.GetTempPath(), $"Insights_Lookerfiles_{dateString}.zip");
                while (true)
                {
                    logger.PrintAndLog(string.Format($"{Localization.StringResources.PromptMsgEnterOutputPath} ({Localization.StringResources.DefaultPathMsg} {defaultZipFilePath})", defaultZipFilePath));
                    string? input = Utils.GetInput(logger);

                    if (string.IsNullOrWhiteSpace(input))
                    {
                        input = defaultZipFilePath;
                    }

                    // The extension check is case-sensitive, so a name ending in .ZIP is rejected.
                    if (Path.GetExtension(input) != ".zip" || Path.GetFileNameWithoutExtension(input) == null)
                    {
                        logger.PrintAndLog(Localization.StringResources.ZipfileNameInvalidMsg);
                    }
                    else if (File.Exists(input) || Directory.Exists(input) || !Path.IsPathFullyQualified(input))
                    {
                        logger.PrintAndLog(Localization.StringResources.OutputPathInvalidMsg);
                    }
                    else
                    {
                        logger.PrintAndLog($"{Localization.StringResources.PromptMsgCreateZipPass} ([Y]es/[N]o)");
                        bool needPassword = Utils.GetBooleanInput(logger);
                        string password = string.Empty;
                        // Loops until a non-empty password is entered twice identically. Once yes
                        // is chosen, there is no way to leave this loop without a password.
                        if (needPassword)
                        {
                            while (true)
                            {
                                logger.PrintAndLog(Localization.StringResources.PromptMsgEnterZipPass);
                                string pass1 = CommandLineUtils.ReadPassword();
                                if (!string.IsNullOrEmpty(pass1))
                                {
                                    logger.PrintAndLog(Localization.StringResources.PromptMsgConfirmZipPass);
                                    string pass2 = CommandLineUtils.ReadPassword();
                                    if (pass2 == pass1)
                                    {
                                        password = pass2;
                                        break;
                                    }
                                    else
                                    {
                                        logger.PrintAndLog(Localization.StringResources.ZipPassDoesNotMatchMsg);
                                    }
                                }
                                else
                                {
                                    logger.PrintAndLog(Localization.StringResources.ZipPassNullOrEmptyMsg);
                                }
                            }
                        }

                        try
                        {
                            // Creates the target's parent folder if it isn't there yet.
                            FileUtils.CreateDirectoryIfNotExists(Path.GetDirectoryName(input)!);
                            using (ZipFile zip = new ZipFile())
                            {
                                if (!string.IsNullOrEmpty(password))
                                {
                                    // Password and Encryption must be set before AddDirectory,
                                    // because DotNetZip encrypts entries with the ones in effect
                                    // when they are added.
                                    zip.Password = password;
                                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                                }
                                // Adding workPath puts its contents, the insights folder, at the
                                // archive root.
                                zip.AddDirectory(workPath);
                                // The archive comment records this machine's host name and the
                                // Looker hostname through the localized format.
                                zip.Comment = string.Format(Localization.StringResources.ZipFileComment, Dns.GetHostName(), lookerHostname);
                                zip.Save(input);
                            }
                        }
                        catch (Exception ex)
                        {
                            var msg = string.Format(Localization.StringResources.ZipfileCreateFailedMsg, input);
                            logger.Log(msg, Severity.Debug);
                            CommandLineUtils.WriteLineInColor(msg, ConsoleColor.Red);
                            logger.Log(ex.Message, Severity.Error);
                            // A zip failure ends the run with return code 1 without asking for
                            // another path, and the work folder is left in place.
                            return ReturnCodeUnexpectedException;
                        }

                        logger.PrintAndLog(string.Format(Localization.StringResources.ZipfileCreatedMsg, input));
                        break;
                    }
                    // Reached only after an invalid name or path; the loop then prompts again with
                    // the same default.
                    logger.PrintAndLog(Localization.StringResources.PromptMsgPleaseTryAgain);
                }

                // The work folder, including the exported certificate and any Kerberos files, is
                // deleted only after the zip has been saved.
                Directory.Delete(workPath, true);
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, including those thrown by the exporters,
                // lands here and yields return code 1.
                logger.PrintAndLog($"{Localization.StringResources.SomethingWentWrongMsg} {ex}");
                logger.Log($"Error occurred during packing: {ex}", Severity.Error);

                return ReturnCodeUnexpectedException;
            }
            finally
            {
                // Runs on every exit path, including the early zip-failure return, so the console
                // waits for a key press.
                logger.PrintAndLog(Localization.StringResources.PromptMsgExit);
                Console.ReadKey();
            }

            return ReturnCodeSuccess;
        }

        public static void Main(string[] args)
        {
            // WithParsed calls ExecutePacking only when the arguments parse; parse errors and help
            // requests are handled by the parser.
            Parser.Default.ParseArguments<PackerOptions>(args)
                .WithParsed(o => ExecutePacking(o));
        }
    }
}
