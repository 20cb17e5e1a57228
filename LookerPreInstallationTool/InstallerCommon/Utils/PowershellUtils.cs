namespace InstallerCommon.Utils
{
    public static class PowershellUtils
    {
        /// <summary>
        /// Windows PowerShell on Windows; elsewhere PowerShell 7's pwsh, found on PATH.
        /// </summary>
        public static string GetPowershellPath()
        {
            return OperatingSystem.IsWindows()
                ? Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe")
                : "pwsh";
        }

        /// <summary>
        /// Wraps a native command so that its exit code becomes PowerShell's own.
        /// </summary>
        public static string GetPwshCmd(string cmd)
        {
            return $"{cmd}; exit $LASTEXITCODE";
        }

        public static string RunPowershellCmdAndGetOutput(string powershellPath, string cmd)
        {
            return RunPowershellCmd(powershellPath, cmd).Output.Trim();
        }

        public static int RunPowershellCmdAndGetExitCode(string powershellPath, string cmd)
        {
            return RunPowershellCmd(powershellPath, cmd).ExitCode;
        }

        private static (int ExitCode, string Output, string Error) RunPowershellCmd(string powershellPath, string cmd)
        {
            return ProcessUtils.Run(powershellPath, new[] { "-NoProfile", "-NonInteractive", "-Command", cmd });
        }
    }
}
