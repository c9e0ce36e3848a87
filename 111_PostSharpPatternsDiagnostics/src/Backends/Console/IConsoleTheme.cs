/*
 * Lets a theme say what it supports and look up a style by role, level, record kind and item;
 * GetStyle may return null.
 */
using System.Diagnostics.CodeAnalysis;
using PostSharp.Patterns.Diagnostics.Backends.Console;

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    public interface IConsoleTheme
    {
        bool SupportsAnsiCodes { get; }

        bool SupportsThemeItems { get; }

        ConsoleThemeStyle? GetStyle(string role, LogLevel level, LogRecordKind kind, ConsoleThemeItem item);
    }
}
