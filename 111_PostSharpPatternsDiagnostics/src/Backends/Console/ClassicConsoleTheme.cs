/*
 * Maps each log level to one fixed foreground colour and ignores role, record kind and theme item,
 * so every part of a line shares one colour. It reports no ANSI or theme-item support, and any
 * level without an assignment in the static constructor reads as null from the array.
 */
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    internal class ClassicConsoleTheme : IConsoleTheme
    {
        public bool SupportsAnsiCodes => false;
        public bool SupportsThemeItems => false;

        private static readonly ConsoleThemeStyle[] styles;

        static ClassicConsoleTheme()
        {
            // The array is sized by the number of LogLevel members and indexed by the level's
            // integer value, so each level cast to int must fall inside that count.
            styles = new ConsoleThemeStyle[Enum.GetValues(typeof(LogLevel)).Length];
            styles[(int)LogLevel.Info] =
                new ConsoleThemeStyle(foregroundColor: ConsoleColor.Gray, backgroundColor: null);
            styles[(int)LogLevel.Debug] = new ConsoleThemeStyle(foregroundColor: ConsoleColor.DarkGray);
            styles[(int)LogLevel.Trace] = new ConsoleThemeStyle(foregroundColor: ConsoleColor.DarkGray);
            styles[(int)LogLevel.Warning] = new ConsoleThemeStyle(foregroundColor: ConsoleColor.Yellow);
            styles[(int)LogLevel.Error] = new ConsoleThemeStyle(foregroundColor: ConsoleColor.Red);
            styles[(int)LogLevel.Critical] = new ConsoleThemeStyle(foregroundColor: ConsoleColor.Magenta);
        }

        public LogLevelArray<ConsoleThemeStyle> Styles { get; } = null;

        public ConsoleThemeStyle GetStyle(string role, LogLevel level, LogRecordKind kind, ConsoleThemeItem item)
        {
            // Only the level picks the style, for example Warning gives Yellow whatever the item.
            return styles[(int)level];
        }
    }
}
