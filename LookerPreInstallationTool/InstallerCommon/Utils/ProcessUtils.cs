using System.Diagnostics;

namespace InstallerCommon.Utils
{
    internal static class ProcessUtils
    {
        /// <summary>
        /// Runs a program to its end, with the given text on its standard input, and returns its
        /// exit code, standard output and standard error.
        /// </summary>
        public static (int ExitCode, string Output, string Error) Run(string fileName, IEnumerable<string> arguments, string? input = null, IDictionary<string, string>? environment = null)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var variable in environment ?? new Dictionary<string, string>())
            {
                startInfo.Environment[variable.Key] = variable.Value;
            }

            using var process = Process.Start(startInfo)!;
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }
    }
}
