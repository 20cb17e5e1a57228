namespace InstallerCommon.Logging
{
    public enum Severity
    {
        Debug,
        Error
    }

    public interface ICommandLineLogger
    {
        void PrintAndLog(string message);

        void Log(string message, Severity severity);
    }

    /// <summary>
    /// Writes every entry, with its time and severity, to {name}.log in the temp folder.
    /// PrintAndLog also shows the text on the console; with verbose on, Log does too.
    /// </summary>
    public class CommandLineLogger : ICommandLineLogger
    {
        private readonly bool _verbose;
        private readonly string _logFilePath;

        public CommandLineLogger(bool verbose, string name)
        {
            _verbose = verbose;
            _logFilePath = Path.Combine(Path.GetTempPath(), $"{name}.log");
        }

        public void PrintAndLog(string message)
        {
            Console.WriteLine(message);
            WriteEntry(message, Severity.Debug);
        }

        public void Log(string message, Severity severity)
        {
            if (_verbose)
            {
                Console.WriteLine($"[{severity}] {message}");
            }
            WriteEntry(message, severity);
        }

        private void WriteEntry(string message, Severity severity)
        {
            File.AppendAllText(_logFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{severity}] {message}{Environment.NewLine}");
        }
    }
}
