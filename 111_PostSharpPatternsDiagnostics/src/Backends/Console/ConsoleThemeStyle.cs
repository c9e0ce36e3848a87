/*
 * Immutable style for one theme item: an ANSI escape code plus foreground and background console
 * colors, each optional and null when omitted.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    public sealed class ConsoleThemeStyle
    {
        public string AnsiCode { get; }

        public ConsoleColor? ForegroundColor { get; }

        public ConsoleColor? BackgroundColor { get; }

        public ConsoleThemeStyle( string ansiCode = null, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = default )
        {
            this.AnsiCode = ansiCode;
            this.ForegroundColor = foregroundColor;
            this.BackgroundColor = backgroundColor;
        }
    }
}
