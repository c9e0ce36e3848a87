/*
 * Adapts NuGet's ILogger interface to PostSharp's TraceUtility. The level-based Log method
 * dispatches to the per-level methods, and those map onto three trace calls. Error maps to
 * TraceError and Warning to TraceWarning. Debug, Verbose, Information, InformationSummary and
 * Minimal all map to TraceInformation. The message-based and async overloads funnel into the
 * level-based Log. The async overloads finish their work synchronously and return an already
 * completed task. Every member is an explicit interface implementation, so internal calls cast to
 * ILogger.
 */
using System.Threading.Tasks;
using NuGet.Common;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    internal class NuGetTraceUtilityLogger : ILogger
    {
        /// <summary>
        /// Routing through the interface's own per-level methods keeps the mapping from level to
        /// trace call in one place.
        /// </summary>
        void ILogger.Log( LogLevel level, string data )
        {
            switch ( level )
            {
                case LogLevel.Debug:
                    ((ILogger) this).LogDebug( data );
                    break;
                case LogLevel.Verbose:
                    ((ILogger) this).LogVerbose( data );
                    break;
                case LogLevel.Information:
                    ((ILogger) this).LogInformation( data );
                    break;
                case LogLevel.Minimal:
                    ((ILogger) this).LogMinimal( data );
                    break;
                case LogLevel.Warning:
                    ((ILogger) this).LogWarning( data );
                    break;
                case LogLevel.Error:
                    ((ILogger) this).LogError( data );
                    break;
                // For an unrecognized level, an error naming the level is logged first, then the
                // message itself is logged as an error, so the text is never dropped.
                default:
                    ((ILogger) this).LogError( $"Unknown NuGet LogLevel: '{level}'" );
                    ((ILogger) this).LogError( data );
                    break;
            }
        }

        /// <summary>
        /// The message is flattened with ToString and routed by its own Level.
        /// </summary>
        void ILogger.Log( ILogMessage message )
        {
            ((ILogger) this).Log( message.Level, message.ToString() );
        }

        /// <summary>
        /// Nothing is awaited here, so the log entry is already written by the time the completed
        /// task is returned.
        /// </summary>
        Task ILogger.LogAsync( LogLevel level, string data )
        {
            ((ILogger) this).Log( level, data );
            return Task.CompletedTask;
        }

        Task ILogger.LogAsync( ILogMessage message )
        {
            ((ILogger) this).Log( message );
            return Task.CompletedTask;
        }

        /// <summary>
        /// Debug has no separate channel and is traced as information.
        /// </summary>
        void ILogger.LogDebug( string data )
        {
            TraceUtility.TraceInformation( data );
        }

        void ILogger.LogError( string data )
        {
            TraceUtility.TraceError( data );
        }

        void ILogger.LogInformation( string data )
        {
            TraceUtility.TraceInformation( data );
        }

        void ILogger.LogInformationSummary( string data )
        {
            TraceUtility.TraceInformation( data );
        }

        void ILogger.LogMinimal( string data )
        {
            TraceUtility.TraceInformation( data );
        }

        void ILogger.LogVerbose( string data )
        {
            TraceUtility.TraceInformation( data );
        }

        void ILogger.LogWarning( string data )
        {
            TraceUtility.TraceWarning( data );
        }
    }
}
