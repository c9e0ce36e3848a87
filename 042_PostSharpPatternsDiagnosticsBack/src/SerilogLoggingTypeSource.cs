/*
 * Binds each PostSharp type logging source to a Serilog ILogger and answers level-enabled checks
 * by asking that logger. The backend options' GetLogger function picks the logger once, in the
 * constructor, and it stays fixed for the life of the source. GetLogEventLevel converts PostSharp
 * levels to Serilog levels for that check.
 */
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    /// <summary>
    /// Type logging source for <see cref="SerilogLoggingBackend"/>.
    /// </summary>
    public class SerilogLoggingTypeSource : LoggingTypeSource
    {
        /// <summary>
        /// Gets the <see cref="global::Serilog.ILogger"/> that should be used for this source.
        /// </summary>
        public global::Serilog.ILogger Logger { get; }

        /// <summary>
        /// Gets the logging backend.
        /// </summary>
        public new SerilogLoggingBackend Backend => (SerilogLoggingBackend) base.Backend;
        
        /// <summary>
        /// Forwards to the three-argument constructor, using the type's full name as the source
        /// name.
        /// </summary>
        [Obsolete("Use the other constructor.")]
        public SerilogLoggingTypeSource(LoggingNamespaceSource parent, Type type) : this(parent, type.FullName, type)
        {
        }

        public SerilogLoggingTypeSource(LoggingNamespaceSource parent, string sourceName, Type type) : base(parent, sourceName, type)
        {
            // Runs after the base constructor, so the source name and backend are already set when
            // GetLogger receives this. The default function uses them to add a SourceContext
            // holding the full name. The cast throws if the parent's backend is not a
            // SerilogLoggingBackend.
            this.Logger = ((SerilogLoggingBackend)parent.Backend).Options.GetLogger(this);
        }

        /// <summary>
        /// Determines whether a given <see cref="LogLevel"/> is enabled by the Serilog logger.
        /// </summary>
        protected override bool IsBackendEnabled(LogLevel level)
        {
            var evel = GetLogEventLevel(level);
            // A level with no Serilog counterpart counts as disabled without consulting the
            // logger. For example, Warning maps to LogEventLevel.Warning, and the result is
            // whatever the logger's IsEnabled returns for that level.
            return evel != null && this.Logger.IsEnabled(evel.Value);
        }

        /// <summary>
        /// Reverse of SerilogCollectingSink.TranslateLevel: Trace becomes Verbose, Critical becomes
        /// Fatal, and None yields null, meaning no Serilog level.
        /// </summary>
        internal static global::Serilog.Events.LogEventLevel? GetLogEventLevel(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.None:
                    return null; 

                case LogLevel.Trace:
                    return global::Serilog.Events.LogEventLevel.Verbose;

                case LogLevel.Debug:
                    return global::Serilog.Events.LogEventLevel.Debug;

                case LogLevel.Info:
                    return global::Serilog.Events.LogEventLevel.Information;

                case LogLevel.Warning:
                    return global::Serilog.Events.LogEventLevel.Warning;

                case LogLevel.Error:
                    return global::Serilog.Events.LogEventLevel.Error;

                case LogLevel.Critical:
                    return global::Serilog.Events.LogEventLevel.Fatal;

                // Values outside the defined LogLevel members also yield null, so IsBackendEnabled
                // reports them as disabled.
                default:
                    return null; // Never happens.
            }
        }
    }
}
