/*
 * Formats each log record as one console line, indented by the thread's nesting depth and prefixed
 * with its level name, then writes it in a color picked by level unless colors are turned off for
 * the whole process. BeginRecord must run first, because it stores the level that Write later
 * reads to pick the color. EmitRecord adds the closing text and any exception details, writes the
 * finished string, and calls Release only when asked.
 */
using PostSharp.Patterns.Diagnostics.RecordFormatters;

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    /// <summary>
    /// Provides fine-grained control over the format of the log records written to the <see cref="ConsoleLoggingBackend"/>.
    /// </summary>
    public class ConsoleRecordBuilder : TextRecordBuilder
    {
        /// <summary>
        /// Set in BeginRecord and read in Write, so one builder holds the level of only one record
        /// at a time.
        /// </summary>
        private LogLevel level;

        /// <inheritdoc />
        public override void BeginRecord( ThreadLoggingContext context, ref LogRecordInfo logRecordInfo, ref LogMemberInfo logMemberInfo )
        {
            base.BeginRecord( context, ref logRecordInfo, ref logMemberInfo );

            this.level = logRecordInfo.Options.Level;
            this.AppendIndentString( context.IndentLevel );
            this.StringBuilder.Append( GetPrefix( this.level ) );
            this.AppendIntro( ref logRecordInfo, ref logMemberInfo );
        }

        private static string GetPrefix( LogLevel level )
        {

            switch ( level )
            {
                case LogLevel.Trace:        return "Trace | ";
                case LogLevel.Debug:        return "Debug | ";
                case LogLevel.Info:         return "Info | " ;
                case LogLevel.Warning:      return "Warning | " ;
                case LogLevel.Error:        return "Error | " ;
                case LogLevel.Fatal:        return "Fatal | " ;
                // Levels outside the named cases use the enum value's own text, so any value still
                // gets a prefix.
                default:                    return level + " | ";
            }
        }


        /// <inheritdoc />
        public override void EmitRecord( bool release )
        {
            this.AppendEpilogue();
            this.AppendExceptionDetails();
            this.Write( this.GetString() );
            // When release is false, Release is not called here.
            if ( release )
            {
                this.Release();
            }
        }

        /// <inheritdoc/>
        protected override void Write( string message )
        {
            if ( ConsoleLoggingBackend.DisableColors )
            {
                // No lock is taken here because the console colors are not changed.
                System.Console.WriteLine( message );
            }
            else
            {
                // Holding the lock on Console.Out keeps the color change, the line and the reset
                // together, so threads that also lock it can't mix their colors. Writers that
                // don't take this lock are not held back.
                lock ( System.Console.Out )
                {
                    SetColor( this.level );
                    System.Console.WriteLine( message );
                    ResetColor();
                }
            }
        }

        private static void SetColor( LogLevel level )
        {
            switch ( level )
            {
                case LogLevel.Fatal:
                    System.Console.ForegroundColor = System.ConsoleColor.White;
                    System.Console.BackgroundColor = System.ConsoleColor.Red;
                    break;

                case LogLevel.Error:
                    System.Console.ForegroundColor = System.ConsoleColor.Red;
                    break;

                case LogLevel.Warning:
                    System.Console.ForegroundColor = System.ConsoleColor.Yellow;
                    break;

                case LogLevel.Info:
                    System.Console.ForegroundColor = System.ConsoleColor.White;
                    break;

                case LogLevel.Debug:
                    System.Console.ForegroundColor = System.ConsoleColor.Gray;
                    break;

                case LogLevel.Trace:
                    System.Console.ForegroundColor = System.ConsoleColor.DarkGray;
                    break;

                // Unnamed levels keep the current colors, and ResetColor still runs after the
                // line.
                default:
                    break;
            }
        }

        private static void ResetColor()
        {
            System.Console.ResetColor();
        }
    }
}
