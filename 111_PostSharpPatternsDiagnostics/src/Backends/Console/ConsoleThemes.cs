/*
 * Builds the shared theme instances once: None, Classic, and a Dark theme whose per-level styles
 * are filled in here and then frozen. Each Dark style pairs an ANSI foreground-plus-background
 * sequence with ConsoleColor foreground and background values; normal styles use the
 * default-background code with no background colour, highlighted ones use the dark background code
 * with DarkBlue.
 */
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    public static class ConsoleThemes
    {
        /// <summary>
        /// Appended after each normal style's foreground sequence so the line keeps the terminal's
        /// default background.
        /// </summary>
        private const string defaultBackgroundCode = "\u001b[49m";
        /// <summary>
        /// Appended after each highlighted style's foreground sequence to give highlighted items
        /// their own background.
        /// </summary>
        private const string darkGrayBackgroundCode = "\u001b[48;5;0236m";
        private const ConsoleColor darkBackgroundColor = ConsoleColor.DarkBlue;

        public static IConsoleTheme None { get; }
        public static ConsoleTheme Dark { get; }
        public static IConsoleTheme Classic { get; }

        static ConsoleThemes()
        {
            None = new NullConsoleTheme();
            Dark = new ConsoleTheme();
            Classic = new ClassicConsoleTheme();

            // The chained assignment stores one style in both the Trace and Debug slots.
            Dark.NormalStyles[LogLevel.Trace] = Dark.NormalStyles[LogLevel.Debug]
                = new ConsoleThemeStyle("\u001b[38;5;0008m" + defaultBackgroundCode,
                    ConsoleColor.Gray, backgroundColor: null);
            Dark.HightlightedStyles[LogLevel.Trace] = Dark.HightlightedStyles[LogLevel.Debug]
                = new ConsoleThemeStyle("\u001b[38;5;0007m" + darkGrayBackgroundCode,
                    ConsoleColor.White, darkBackgroundColor);

            Dark.NormalStyles[LogLevel.Info] = new ConsoleThemeStyle("\u001b[38;5;0007m" + defaultBackgroundCode,
                    ConsoleColor.Gray, backgroundColor: null);
            Dark.HightlightedStyles[LogLevel.Info] = new ConsoleThemeStyle("\u001b[38;5;0015m" + darkGrayBackgroundCode,
                    ConsoleColor.White, darkBackgroundColor);

            Dark.NormalStyles[LogLevel.Warning] = new ConsoleThemeStyle("\u001b[38;5;0011m" + defaultBackgroundCode,
                    ConsoleColor.Yellow, backgroundColor: null);
            Dark.HightlightedStyles[LogLevel.Warning] = new ConsoleThemeStyle("\u001b[38;5;0011m" + darkGrayBackgroundCode,
                    ConsoleColor.Yellow, darkBackgroundColor);

            // Error and Critical share one normal style and, below, one highlighted style, so they
            // look the same.
            Dark.NormalStyles[LogLevel.Error] = Dark.NormalStyles[LogLevel.Critical]
                = new ConsoleThemeStyle("\u001b[38;5;0009m" + defaultBackgroundCode,
                    ConsoleColor.Red, backgroundColor: null);
            Dark.HightlightedStyles[LogLevel.Error] = Dark.HightlightedStyles[LogLevel.Critical]
                = new ConsoleThemeStyle("\u001b[38;5;0009m" + darkGrayBackgroundCode,
                    ConsoleColor.Red, darkBackgroundColor);

            // Freeze runs only after all styles are set; from then on CheckFrozen rejects changes
            // to the highlighted items, so callers wanting a variant of Dark must Clone it.
            Dark.Freeze();
        }
    }
}
