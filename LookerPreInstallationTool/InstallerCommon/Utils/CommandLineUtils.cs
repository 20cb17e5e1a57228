/*
 * Console helpers shared by the interactive prompts; ReadYesNoWithPrompt builds on
 * ReadLineWithPrompt, while ReadPassword writes the same "> " prompt itself because it may read
 * single keys rather than lines.
 */
using System.Text;

namespace InstallerCommon.Utils
{
    public static class CommandLineUtils
    {
        public static void WriteLineInColor(string text, ConsoleColor color)
        {
            // The old color is kept so that later output goes back to whatever the console had.
            var previousColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine(text);
            Console.ForegroundColor = previousColor;
        }

        public static string? ReadLineWithPrompt()
        {
            Console.Write("> ");
            return Console.ReadLine();
        }

        /// <summary>
        /// Asks again until the answer is y, yes, n or no, in any case.
        /// </summary>
        public static bool ReadYesNoWithPrompt()
        {
            while (true)
            {
                // Console.ReadLine gives null at the end of input; without the throw the loop
                // would ask forever, for example on a redirected stream that has run out.
                var input = ReadLineWithPrompt() ?? throw new EndOfStreamException("The input ended before a yes or no answer.");
                // Trimming and lower-casing let " Yes " count; anything else, such as an empty
                // line, falls through and the prompt repeats.
                switch (input.Trim().ToLowerInvariant())
                {
                    case "y":
                    case "yes":
                        return true;
                    case "n":
                    case "no":
                        return false;
                }
            }
        }

        /// <summary>
        /// Reads a line without echoing it; Backspace erases the last character. Where input is
        /// redirected, a plain line is read.
        /// </summary>
        public static string ReadPassword()
        {
            Console.Write("> ");
            // Console.ReadKey cannot read redirected input, so piped or test input takes this
            // branch.
            if (Console.IsInputRedirected)
            {
                return Console.ReadLine() ?? string.Empty;
            }

            var password = new StringBuilder();
            while (true)
            {
                var key = Console.ReadKey(intercept: true);
                if (key.Key == ConsoleKey.Enter)
                {
                    Console.WriteLine();
                    return password.ToString();
                }
                if (key.Key == ConsoleKey.Backspace)
                {
                    // Backspace on an empty buffer is ignored, and other control keys such as Tab
                    // or Escape add nothing.
                    if (password.Length > 0)
                    {
                        password.Length--;
                    }
                }
                else if (!char.IsControl(key.KeyChar))
                {
                    password.Append(key.KeyChar);
                }
            }
        }
    }
}
