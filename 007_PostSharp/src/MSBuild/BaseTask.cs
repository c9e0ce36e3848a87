/*
 * Routes the compiler client's logging calls into the MSBuild log of the running task. LogAdapter
 * wraps a BaseTask and forwards each ILogger call to the parent's Log helper. Structured
 * ClientMessage objects are sorted by severity: errors and fatals become MSBuild errors, and
 * warnings become MSBuild warnings. Every other severity is formatted into a "file(line,col):
 * severity id: text" string and logged as a message whose importance depends on the severity.
 * BaseTask adds nothing to Task except this nested adapter, which needs a parent whose Log is
 * usable when the calls arrive.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.Compiler.Client;

namespace PostSharp.MSBuild
{
    public abstract class BaseTask : Task
    {
        protected BaseTask()
        {
        }

        #region ILogger Implementation

        /// <summary>
        /// Adapter handed to compiler client code so that its output lands in the log of the parent
        /// task that created it.
        /// </summary>
        internal class LogAdapter : PostSharp.Compiler.Client.ILogger
        {
            private readonly BaseTask parent;

            public LogAdapter( BaseTask parent )
            {
                this.parent = parent;
            }

            public void LogError( string format, params object[] args )
            {
                this.parent.Log.LogError( format, args );
            }

            public void LogException( Exception e )
            {
                this.parent.Log.LogErrorFromException( e );
            }

            public void LogMessage( ClientMessage message )
            {
                // A message with no source file still gets a file column ("POSTSHARP") for the
                // structured error and warning calls below.
                string file = string.IsNullOrEmpty( message.LocationFile ) ? "POSTSHARP" : message.LocationFile;

                int lineStart = message.LocationStartLine;
                int columnStart = message.LocationStartColumn;
                int lineEnd = message.LocationEndLine;
                int columnEnd = message.LocationEndColumn;

                switch ( message.Severity )
                {
                    // Fatal is reported the same way as Error, so both fail the build through
                    // MSBuild's error count.
                    case ClientMessageSeverity.Error:
                    case ClientMessageSeverity.Fatal:
                        this.parent.Log.LogError(
                            "postsharp",
                            message.MessageId,
                            message.HelpLink,
                            file,
                            lineStart,
                            columnStart,
                            lineEnd,
                            columnEnd,
                            message.MessageText ?? "" );

                        break;

                    case ClientMessageSeverity.Warning:
                        this.parent.Log.LogWarning(
                            "postsharp",
                            message.MessageId,
                            message.HelpLink,
                            file,
                            lineStart,
                            columnStart,
                            lineEnd,
                            columnEnd,
                            message.MessageText ?? "" );

                        break;


                    default:

                        string formatString;

                        if (columnEnd != 0)
                            formatString = "{0}({1},{2}-{3},{4}): {5} {6}: {7}";
                        else if ( lineEnd != 0 && columnStart == 0)
                            formatString = "{0}({1}-{3}): {5} {6}: {7}";
                        else if (columnStart != 0)
                            formatString = "{0}({1},{2}): {5} {6}: {7}";
                        else if ( lineStart != 0 )
                            formatString = "{0}({1}): {5} {6}: {7}";
                        else
                        {
                            if ( !string.IsNullOrEmpty(file) )
                                formatString = "{0}: {5} {6}: {7}";
                            else
                                formatString = "{5} {6}: {7}";
                        }

                        // ImportantInfo is shown as "message"; other severities use the
                        // lower-cased enum name, so Verbose prints "verbose".
                        string severity = message.Severity == ClientMessageSeverity.ImportantInfo ? "message" : message.Severity.ToString().ToLowerInvariant();

                        string text = string.Format(
                            formatString,
                            message.LocationFile,
                            lineStart,
                            columnStart,
                            lineEnd,
                            columnEnd,
                            severity,
                            message.MessageId,
                            message.MessageText ?? "" );

                        // Importance follows severity. Any severity not matched here produces no
                        // output.
                        switch ( message.Severity )
                        {
                            case ClientMessageSeverity.ImportantInfo:
                            this.parent.Log.LogMessage(MessageImportance.High, text);
                                break;
                            case ClientMessageSeverity.Info:
                                this.parent.Log.LogMessage(MessageImportance.Normal, text);
                                break;
                            case ClientMessageSeverity.Debug:
                            case ClientMessageSeverity.Verbose:
                                this.parent.Log.LogMessage(MessageImportance.Low, text);
                                break;
                            case ClientMessageSeverity.CommandLine:
                                // Command lines go through LogCommandLine so MSBuild can treat
                                // them as command-line events.
                                this.parent.Log.LogCommandLine(MessageImportance.Normal, text);
                                break;
                        }
                        
                        break;
                }
            }

            /// <summary>
            /// Plain messages are logged at normal importance; LogVerbose below uses low importance
            /// so they show only at higher verbosity.
            /// </summary>
            public void LogMessage( string format, params object[] args )
            {
                this.parent.Log.LogMessage(MessageImportance.Normal, format, args);
            }

            /// <summary>
            /// LogMessageFromText lets MSBuild recognise canonical error or warning lines in the
            /// text and raise them as errors or warnings.
            /// </summary>
            public void LogMessageFromText( string lineOfText )
            {
                this.parent.Log.LogMessageFromText( lineOfText, MessageImportance.Normal );
            }

            public void LogVerbose( string format, params object[] args )
            {
                this.parent.Log.LogMessage(MessageImportance.Low, format, args);
            }

            public void LogWarning( string format, params object[] args )
            {
                this.parent.Log.LogWarning( format, args );
            }

        }

        #endregion
    }
}
