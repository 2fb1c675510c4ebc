/*
 * Lets derived command-line programs colour console text by the meaning of a message rather than
 * by a colour name. A caller sets a scheme before writing and calls the parameterless overload
 * afterwards to go back to the console's own colours. Both overloads check for redirection on each
 * call, so piped or captured output never gets colour changes.
 */
using System;

namespace VeldaNix.LibCs
{
    public enum ConsoleColorScheme
    {
        Banner,
        Normal,
        Success,
        Warning,
        Error,
        Info
    }

    /// <summary>
    /// Base class of the command-line programs: console colours by meaning. Nothing is coloured
    /// when the output is redirected.
    /// </summary>
    public class CLIProgram
    {
        protected void ConsoleColor(ConsoleColorScheme scheme)
        {
            if (Console.IsOutputRedirected)
                return;
            switch (scheme)
            {
                case ConsoleColorScheme.Banner:
                    Console.ForegroundColor = System.ConsoleColor.Cyan;
                    break;
                case ConsoleColorScheme.Success:
                    Console.ForegroundColor = System.ConsoleColor.Green;
                    break;
                case ConsoleColorScheme.Warning:
                    Console.ForegroundColor = System.ConsoleColor.Yellow;
                    break;
                case ConsoleColorScheme.Error:
                    Console.ForegroundColor = System.ConsoleColor.Red;
                    break;
                case ConsoleColorScheme.Info:
                    Console.ForegroundColor = System.ConsoleColor.White;
                    break;
                // Normal has no case of its own and lands here, as does any value outside the
                // enum, so choosing it resets the colours.
                default:
                    Console.ResetColor();
                    break;
            }
        }

        /// <summary>
        /// Back to the console's own colours.
        /// </summary>
        protected void ConsoleColor()
        {
            if (!Console.IsOutputRedirected)
                Console.ResetColor();
        }
    }
}
