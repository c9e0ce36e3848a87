/*
 * Theme that styles nothing: it reports no support for ANSI codes or theme items and returns null
 * for every lookup.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    class NullConsoleTheme : IConsoleTheme
    {
        public bool SupportsAnsiCodes => false;

        public bool SupportsThemeItems => false;

        public ConsoleThemeStyle? GetStyle(string role, LogLevel level, LogRecordKind kind, ConsoleThemeItem item)
        {
            return null;
        }
    }
}
