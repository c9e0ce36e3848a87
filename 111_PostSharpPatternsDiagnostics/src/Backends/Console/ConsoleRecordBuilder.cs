/*
 * Builds console log lines by writing a level prefix and a delimiter, then, if the options ask for
 * it, the role padded to a fixed column, before the shared text prolog runs. Finished records go
 * to the console through Write. There, each line is tinted by level unless the theme is None.
 * Color changes touch the process-wide console state, so setting, writing and resetting happen
 * under one lock.
 */
#region Usings

using System;
using System.Linq;
using System.Text;
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

#endregion

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    /// <summary>
    /// Console-specific implementation of <see cref="LogRecordBuilder"/>.
    /// </summary>
    public class ConsoleRecordBuilder : TextLogRecordBuilder
    {
        /// <summary>
        /// Gets the <see cref="ConsoleFormattingOptions"/>.
        /// </summary>
        public ConsoleLoggingBackendOptions FormattingOptions { get; }

        /// <summary>
        /// Initializes a new <see cref="ConsoleRecordBuilder"/>.
        /// </summary>
        /// <param name="backend">Parent <see cref="LoggingBackend"/>.</param>
        public ConsoleRecordBuilder(ConsoleLoggingBackend backend) : base(backend)
        {
            this.FormattingOptions = backend.Options;
        }

        /// <summary>
        /// Called when appending the prefix of the main action.
        /// </summary>
        protected override void AppendProlog()
        {
            this.StringBuilder.Append(GetPrefix(this.Level));
            this.AppendDelimiter();

            // The role column is added before calling the base prolog, so level and role always
            // come ahead of the base prolog text.
            if (this.FormattingOptions.IncludeRole)
            {
                this.StringBuilder.Append(this.TypeSource.Role);
                // Pads the role to the configured column width: with RoleWidth 6, a four-letter
                // role gets two trailing spaces.
                this.AppendSpaces(this.FormattingOptions.RoleWidth - this.TypeSource.Role.Length);
                this.AppendDelimiter();
            }

            base.AppendProlog();
        }


        /// <summary>
        /// Most prefixes are padded to seven characters, so the text after the delimiter lines up
        /// across levels.
        /// </summary>
        private static string GetPrefix(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Trace:
                    return "Trace  ";

                case LogLevel.Debug:
                    return "Debug  ";

                case LogLevel.Info:
                    return "Info   ";

                case LogLevel.Warning:
                    return "Warning";

                case LogLevel.Error:
                    return "Error  ";

                case LogLevel.Critical:
                    return "Critical";

                default:
                    // Any level without its own case is written by its enum name, or by its number
                    // if it has no name.
                    return level.ToString();
            }
        }

        /// <summary>
        /// Called to emit the built record.
        /// </summary>
        protected override void EmitRecord()
        {
            this.EmitRecord(true);
        }

        /// <summary>
        /// Writes a message using the appropriate console color.
        /// </summary>
        /// <param name="message">Message being written.</param>
        protected override void Write(UnsafeString message)
        {
            if ( this.FormattingOptions.Theme == ConsoleThemes.None )
            {
                System.Console.WriteLine(message.ToString());
            }
            else
            {
                // Taking a lock on Console.Out keeps the color change, the write and the reset
                // together for every thread that locks the same object.
                lock (System.Console.Out)
                {
                    SetColor(this.Level);
                    System.Console.WriteLine(message.ToString());
                    // Restores the default colors right away, so the next output is not tinted by
                    // this record's level.
                    ResetColor();
                }
            }
        }

        private static void SetColor(LogLevel level)
        {
            switch (level)
            {
                // Critical is the only level that also changes the background. Levels without a
                // case leave the current colors as they are.
                case LogLevel.Critical:
                    System.Console.BackgroundColor = ConsoleColor.Red;
                    System.Console.ForegroundColor = ConsoleColor.White;
                    break;

                case LogLevel.Error:
                    System.Console.ForegroundColor = ConsoleColor.Red;
                    break;

                case LogLevel.Warning:
                    System.Console.ForegroundColor = ConsoleColor.Yellow;
                    break;

                case LogLevel.Info:
                    System.Console.ForegroundColor = ConsoleColor.White;
                    break;

                case LogLevel.Debug:
                    System.Console.ForegroundColor = ConsoleColor.Gray;
                    break;

                case LogLevel.Trace:
                    System.Console.ForegroundColor = ConsoleColor.DarkGray;
                    break;
            }
        }

        private static void ResetColor()
        {
            System.Console.ResetColor();
        }
    }
}
