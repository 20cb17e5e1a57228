/*
 * Reads a line of text or a yes/no answer through the shared console helpers and writes each
 * answer to the debug log, prefixed with "> ".
 */
using InstallerCommon.Logging;
using InstallerCommon.Utils;

namespace LookerPreInstallationTool
{
    public class Utils
    {
        public static string? GetInput(ICommandLineLogger logger)
        {
            var input = CommandLineUtils.ReadLineWithPrompt();
            logger.Log($"> {input}", Severity.Debug);
            return input;
        }

        public static bool GetBooleanInput(ICommandLineLogger logger)
        {
            var input = CommandLineUtils.ReadYesNoWithPrompt();
            logger.Log($"> {input}", Severity.Debug);
            return input;
        }
    }
}
