/*
 * Backs up the data of an existing Looker Docker setup by running Docker and PowerShell commands
 * through the PowerShell executable found at construction. LookerVolumesExist checks, in order,
 * that docker is on the path, that the engine runs Linux containers, and that the looker-container
 * container and the looker_workdir and looker_lookerfiles volumes exist, stopping at the first
 * miss. ExportLookerVolumes then stops the container if it is running, tars the two data folders
 * into a backup folder under the output path and restarts the container. GetLookerPassword
 * separately decrypts a CMS-protected file from the user profile.
 */
using InstallerCommon.Logging;
using InstallerCommon.Utils;

using Newtonsoft.Json.Linq;

using LookerPreInstallationTool.Localization;

namespace LookerPreInstallationTool
{
    class LookerVolumesExporter
    {
        private readonly ICommandLineLogger _logger;
        private readonly string _outputPath;
        private readonly string _powershellPath;

        public LookerVolumesExporter(ICommandLineLogger logger, string outputPath)
        {
            _logger = logger;
            _outputPath = outputPath;
            _powershellPath = PowershellUtils.GetPowershellPath();
        }

        public bool LookerVolumesExist()
        {
            // check if Docker exist
            var res = RunCmdAndGetOutput("Get-Command docker -ErrorAction SilentlyContinue");
            // Get-Command prints nothing when docker isn't found, so empty output means Docker is
            // absent.
            if (string.IsNullOrEmpty(res))
            {
                return false;
            }

            // check if Docker runtime is LCOW
            try
            {
                // The Go template builds an object whose keys are unquoted. Newtonsoft's
                // JObject.Parse accepts that, and a parse error falls into the catch below.
                res = RunCmdAndGetOutput("docker system info -f '{OSType: {{ json .OSType }}, Driver: {{ json .Driver }} }'");
                if (string.IsNullOrEmpty(res))
                {
                    return false;
                }
                var osInfo = JObject.Parse(res);
                string? osType = osInfo["OSType"]?.ToString();
                string? driver = osInfo["Driver"]?.ToString();

                _logger.Log($"OSType: {osType}, Driver: {driver}", Severity.Debug);

                // Returns false only when neither signal says Linux: a driver containing "lcow
                // (linux)" or an OSType of exactly "linux" is enough on its own. For example,
                // OSType "windows" with driver "lcow (linux)" passes.
                if ((string.IsNullOrEmpty(driver) || !driver.Contains("lcow (linux)")) &&
                    (string.IsNullOrEmpty(osType) || osType != "linux"))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Log($"Failed to parse the result '{res}', Exception:\n{ex}", Severity.Debug);
                return false;
            }

            // check if looker-container, looker_workdir, looker_lookerfiles exist or not
            res = RunCmdAndGetOutput("docker container inspect looker-container -f '{{ .Id }}'");
            // Each inspect prints the Id or name only when the object exists, so empty output
            // means it is missing and the matching message is shown.
            if (string.IsNullOrEmpty(res))
            {
                _logger.PrintAndLog(StringResources.LookerContainerNotExistsMsg);
                return false;
            }

            res = RunCmdAndGetOutput("docker volume inspect looker_workdir -f '{{ .Name }}'");
            if (string.IsNullOrEmpty(res))
            {
                _logger.PrintAndLog(StringResources.LookerVolumeWorkdirNotExistsMsg);
                return false;
            }

            res = RunCmdAndGetOutput("docker volume inspect looker_lookerfiles -f '{{ .Name }}'");
            if (string.IsNullOrEmpty(res))
            {
                _logger.PrintAndLog(StringResources.LookerVolumeLookerfilesNotExistsMsg);
                return false;
            }

            return true;
        }

        public bool ExportLookerVolumes()
        {
            // get the container status (kill container if running)
            var containerStatus = RunCmdAndGetOutput("docker container inspect looker-container -f '{Image: {{ json .Image }}, Status: {{ json .State.Status }} }'");
            if (string.IsNullOrEmpty(containerStatus))
            {
                _logger.PrintAndLog("The container looker-container does not exist.");
                return false;
            }
            // Unlike in LookerVolumesExist, this parse isn't wrapped in a try, so malformed output
            // throws to the caller.
            var containerInfo = JObject.Parse(containerStatus);
            string? image = containerInfo["Image"]?.ToString();
            string? state = containerInfo["Status"]?.ToString();
            _logger.Log($"Image: {image}, Status: {state}", Severity.Debug);

            // The container is killed only when it was running, and a failed kill aborts before
            // any backup is taken.
            if (state == "running" && RunCmdAndGetExitCode("docker container kill looker-container") != 0)
            {
                _logger.Log(StringResources.LookerContainerKillFailedMsg, Severity.Debug);
                CommandLineUtils.WriteLineInColor(StringResources.LookerContainerKillFailedMsg, ConsoleColor.Red);
                return false;
            }

            // copy the `workdir/` and `/mnt/lookerfiles` to the output directory
            var backupPath = Path.Combine(_outputPath, "backup");
            Directory.CreateDirectory(backupPath);

            // Each backup runs a throwaway container of the same image with looker-container's
            // volumes attached and the backup folder mounted at /backup. The workdir archive
            // covers only /app/workdir/.db and leaves out its looker.lck file. --absolute-names
            // keeps the leading slash in entry paths.
            string workdirBackupCmd = $"docker run --rm --platform linux --volumes-from looker-container -v '{backupPath}:/backup' {image} tar cvf /backup/workdir.tar --exclude /app/workdir/.db/looker.lck --absolute-names /app/workdir/.db";
            string lookerfilesBackupCmd = $"docker run --rm --platform linux --volumes-from looker-container -v '{backupPath}:/backup' {image} tar cvf /backup/lookerfiles.tar --absolute-names /mnt/lookerfiles";

            // Exit codes are ignored here; success is judged afterwards by whether both tar files
            // exist.
            RunCmdAndGetExitCode(workdirBackupCmd);
            RunCmdAndGetExitCode(lookerfilesBackupCmd);

            // start the Looker container
            if (state == "running" && RunCmdAndGetExitCode("docker container restart looker-container") != 0)
            {
                _logger.Log(StringResources.LookerContainerRestartFailedMsg, Severity.Debug);
                CommandLineUtils.WriteLineInColor(StringResources.LookerContainerRestartFailedMsg, ConsoleColor.Red);
            }

            if (!File.Exists(Path.Combine(backupPath, "workdir.tar")) || !File.Exists(Path.Combine(backupPath, "lookerfiles.tar")))
            {
                _logger.Log(StringResources.LookerVolumesBackupFailedMsg, Severity.Debug);
                CommandLineUtils.WriteLineInColor(StringResources.LookerVolumesBackupFailedMsg, ConsoleColor.Red);
                return false;
            }

            return true;
        }

        public bool GetLookerPassword(out string lookerPassword)
        {
            lookerPassword = string.Empty;

            var lookerSecretPath = Path.Join(Environment.ExpandEnvironmentVariables("%USERPROFILE%"), "_insights", "LookerSecret");
            // Unlike the commands sent through the helpers below, this one goes to PowerShell as
            // is, without GetPwshCmd.
            var cmd = $"Unprotect-CmsMessage -Path '{lookerSecretPath}'";

            try
            {
                var res = PowershellUtils.RunPowershellCmdAndGetOutput(_powershellPath, cmd);
                if (string.IsNullOrEmpty(res))
                {
                    _logger.Log(StringResources.LookerPassRetrieveFailedMsg, Severity.Debug);
                    CommandLineUtils.WriteLineInColor(StringResources.LookerPassRetrieveFailedMsg, ConsoleColor.Red);
                    return false;
                }

                // Splitting on all three line-ending forms lets the first line be read the same
                // way whatever endings the output uses.
                string[] lines = res.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                // Takes the second space-separated token of the first line and drops its first
                // four characters: a first line of "a bcdeXYZ" yields "XYZ". Output too short for
                // this throws, which is caught below and returns false.
                lookerPassword = lines[0].Split(" ")[1][4..];
                return true;
            }
            catch (Exception ex)
            {
                _logger.Log($"Failed to export Looker password with Exception: {ex}", Severity.Error);
                return false;
            }

        }

        private string RunCmdAndGetOutput(string cmd)
        {
            var pwshCmd = PowershellUtils.GetPwshCmd(cmd);
            return PowershellUtils.RunPowershellCmdAndGetOutput(_powershellPath, pwshCmd);
        }

        private int RunCmdAndGetExitCode(string cmd)
        {
            var pwshCmd = PowershellUtils.GetPwshCmd(cmd);
            return PowershellUtils.RunPowershellCmdAndGetExitCode(_powershellPath, pwshCmd);
        }
    }
}
