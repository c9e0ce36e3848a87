/*
 * Base class for MSBuild tasks: the static constructor initializes the .NET Framework platform
 * services before any task is created, and each task exposes a LogAdapter that implements the
 * client ILogger by forwarding every call to the task's MSBuild Log helper. The adapter maps
 * client message severities to MSBuild calls, keeping message code, help link and source location
 * for errors, fatal errors, warnings and important info. Lower severities are turned into plain
 * text and logged with an importance level.
 */
using System;
using Microsoft.Build.Utilities;
using PostSharp.Compiler.Client;
using PostSharp.Platform.NetFramework;
using MessageImportance = Microsoft.Build.Framework.MessageImportance;

namespace PostSharp.MSBuild
{
    public abstract class BaseTask : Task
    {
        /// <summary>
        /// Runs once, before the first instance of any subclass is constructed.
        /// </summary>
        static BaseTask()
        {
            NetFrameworkDefaultPlatformServices.Initialize();
        }

        protected BaseTask()
        {
            // One adapter per task, so messages go to that task's own Log.
            this.Logger = new LogAdapter( this );
        }

        internal LogAdapter Logger { get; }

        internal class LogAdapter : ILogger
        {
            private readonly BaseTask parent;

            public LogAdapter(BaseTask parent)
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

            /// <summary>
            /// Chooses the MSBuild call by severity; a null MessageText is passed as an empty
            /// string.
            /// </summary>
            public void LogMessage( ClientMessage message )
            {
                var locationFile = message.LocationFile;
                var locationStartLine = message.LocationStartLine;
                var locationStartColumn = message.LocationStartColumn;
                var locationEndLine = message.LocationEndLine;
                var locationEndColumn = message.LocationEndColumn;

                switch ( message.Severity )
                {
                    case ClientMessageSeverity.Error:
                    case ClientMessageSeverity.Fatal:
                        this.parent.Log.LogError(
                            subcategory: null,
                            message.MessageId,
                            message.HelpLink,
                            locationFile,
                            locationStartLine,
                            locationStartColumn,
                            locationEndLine,
                            locationEndColumn,
                            message.MessageText ?? "" );

                        break;

                    case ClientMessageSeverity.Warning:
                        this.parent.Log.LogWarning(
                            subcategory: null,
                            message.MessageId,
                            message.HelpLink,
                            locationFile,
                            locationStartLine,
                            locationStartColumn,
                            locationEndLine,
                            locationEndColumn,
                            message.MessageText ?? "" );

                        break;

                    case ClientMessageSeverity.ImportantInfo:
                        this.parent.Log.LogCriticalMessage(
                            subcategory: null,
                            message.MessageId,
                            message.HelpLink,
                            locationFile,
                            locationStartLine,
                            locationStartColumn,
                            locationEndLine,
                            locationEndColumn,
                            message.MessageText ?? "" );

                        break;

                    // Lower severities lose their structured location; the text comes from the
                    // message's ToString with an empty format.
                    default:

                        var text = message.ToString( "" );
                        // Severities not listed in this inner switch are not logged at all.
                        switch ( message.Severity )
                        {
                            case ClientMessageSeverity.Info:

                                this.parent.Log.LogMessage( MessageImportance.Normal, text );
                                break;


                            case ClientMessageSeverity.Debug:
                            case ClientMessageSeverity.Verbose:
                                this.parent.Log.LogMessage( MessageImportance.Low, text );

                                break;

                            // LogCommandLine records the text as a command line at Normal
                            // importance.
                            case ClientMessageSeverity.CommandLine:
                                this.parent.Log.LogCommandLine( MessageImportance.Normal, text );

                                break;
                        }

                        break;
                }
            }

            public void LogMessage( string format, params object[] args )
            {
                this.parent.Log.LogMessage( MessageImportance.Normal, format, args );
            }

            /// <summary>
            /// A null line is ignored; otherwise MSBuild checks whether the line is in its
            /// canonical error or warning format and logs it as such, else as a Normal message.
            /// </summary>
            public void LogMessageFromText( string lineOfText )
            {
                if ( lineOfText == null )
                {
                    return;
                }

                this.parent.Log.LogMessageFromText( lineOfText, MessageImportance.Normal );
            }

            /// <summary>
            /// Verbose output uses Low importance, shown only at higher MSBuild verbosity.
            /// </summary>
            public void LogVerbose( string format, params object[] args )
            {
                this.parent.Log.LogMessage( MessageImportance.Low, format, args );
            }

            public void LogWarning( string format, params object[] args )
            {
                this.parent.Log.LogWarning( format, args );
            }
        }
    }
}
