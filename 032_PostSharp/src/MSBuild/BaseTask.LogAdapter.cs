/*
 * Routes messages from the compiler client's logger interface into the MSBuild log of the owning
 * task, so client output appears as ordinary build errors, warnings and messages. LogAdapter holds
 * a reference to a BaseTask and forwards each call to that task's Log helper. It picks the MSBuild
 * method and importance from the call itself or from the message's severity. Structured client
 * messages keep their message code, help link and source range, while low-severity ones are
 * flattened into plain text.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.Compiler.Client;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.MSBuild
{
    public abstract class BaseTask : Task
    {
        protected BaseTask()
        {
        }

        internal class LogAdapter : PostSharp.Compiler.Client.ILogger
        {
            private readonly BaseTask parent;

            #region Constructors

            public LogAdapter(BaseTask parent)
            {
                this.parent = parent;
            }

            #endregion

            #region Implementation of ILogger

            public void LogError(string format, params object[] args)
            {
                this.parent.Log.LogError(format, args);
            }

            public void LogVerbose(string format, params object[] args)
            {
                // Verbose output maps to low importance, so it shows only when MSBuild verbosity
                // is raised; the LogMessage overload below uses normal importance instead.
                this.parent.Log.LogMessage(MessageImportance.Low, format, args);
            }

            public void LogWarning(string format, params object[] args)
            {
                this.parent.Log.LogWarning(format, args);
            }

            public void LogMessage(string format, params object[] args)
            {
                this.parent.Log.LogMessage(MessageImportance.Normal, format, args);
            }

            public void LogMessageFromText(string lineOfText)
            {
                this.parent.Log.LogMessageFromText(lineOfText, MessageImportance.Normal);
            }

            public void LogException(Exception e)
            {
                this.parent.Log.LogErrorFromException(e);
            }

            public void LogMessage(ClientMessage message)
            {
                var code = message.LocationFile;

                var startLine = message.LocationStartLine;
                var startColumn = message.LocationStartColumn;
                var endLine = message.LocationEndLine;
                var endColumn = message.LocationEndColumn;

 
                // Warnings, errors and important info go through the MSBuild overloads that take a
                // code, help keyword, file and line/column range, which lets build output point at
                // the source location. The subcategory is passed as null and a null text becomes
                // an empty string.
                switch (message.Severity)
                {
                    case ClientMessageSeverity.Warning:
                        this.parent.Log.LogWarning(null, message.MessageId, message.HelpLink, code, startLine, startColumn, endLine, endColumn, message.MessageText ?? "");
                        break;

                    // Fatal is reported exactly like Error, so both end up as MSBuild errors.
                    case ClientMessageSeverity.Error:
                    case ClientMessageSeverity.Fatal:
                        this.parent.Log.LogError(null, message.MessageId, message.HelpLink, code, startLine, startColumn, endLine, endColumn, message.MessageText ?? "");
                        break;

                    // ImportantInfo is logged as a critical message, carrying the same location
                    // fields as warnings and errors.
                    case ClientMessageSeverity.ImportantInfo:
                        this.parent.Log.LogCriticalMessage(null, message.MessageId, message.HelpLink, code, startLine, startColumn, endLine, endColumn, message.MessageText ?? "");
                        break;

                    default:
                        // Other severities lose the structured fields: the whole message is
                        // rendered by ToString("") into one text and logged by importance. A
                        // severity not listed in the inner switch is not logged at all.
                        var messageText = message.ToString("");
                        switch (message.Severity)
                        {
                            case ClientMessageSeverity.Info:
                                this.parent.Log.LogMessage(MessageImportance.Normal, messageText);
                                break;

                            case ClientMessageSeverity.Debug:
                            case ClientMessageSeverity.Verbose:
                                this.parent.Log.LogMessage(MessageImportance.Low, messageText);
                                break;

                            case ClientMessageSeverity.CommandLine:
                                // CommandLine severity goes to LogCommandLine so MSBuild records
                                // it as a command-line event rather than a plain message.
                                this.parent.Log.LogCommandLine(MessageImportance.Normal, messageText);
                                break;

                            default:
                                break;
                        }

                        break;
                }
            }

            #endregion
        }
    }
}
