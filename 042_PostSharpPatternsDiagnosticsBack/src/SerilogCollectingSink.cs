/*
 * Feeds events written to Serilog back into PostSharp logging. As a Serilog sink, Emit receives
 * each LogEvent, picks a PostSharp LogSource, maps the Serilog level to a PostSharp LogLevel,
 * wraps the event in a SerilogMessage and writes it. The source comes from the event's
 * SourceContext property when present, and otherwise from the default chosen in the constructor.
 */
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using Serilog.Core;
using Serilog.Events;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    internal class SerilogCollectingSink : ILogEventSink
    {
        private readonly SerilogParameterHandling serilogParameterHandling;
        private readonly LogSource defaultLogSource;

        public SerilogCollectingSink(string defaultLogSource, SerilogParameterHandling serilogParameterHandling)
        {
            this.serilogParameterHandling = serilogParameterHandling;

            // make sure we can write messages
            LoggingServices.Initialize();

            // A null name falls back to a source named "App". The lookup happens once here, so
            // every event without SourceContext reuses this source.
            this.defaultLogSource = defaultLogSource != null ? LogSource.Get(defaultLogSource) : LogSource.Get("App");
        }

        public void Emit(LogEvent logEvent)
        {
            LogSource logSource = this.defaultLogSource;

            if (logEvent.Properties.TryGetValue(Constants.SourceContextPropertyName, out var sourceProperty))
            {
                // The "l" format renders a string value without quotes, so a context of
                // MyApp.Orders gives the source name MyApp.Orders and not "MyApp.Orders".
                logSource = LogSource.Get(sourceProperty.ToString("l"));
            }

            LogLevelSource logLevelSource = logSource.WithLevel(this.TranslateLevel(logEvent.Level));

            var message = new SerilogMessage(logEvent, this.serilogParameterHandling);
            logLevelSource.Write(ref message);
        }

        /// <summary>
        /// Reverse of SerilogLoggingTypeSource.GetLogEventLevel: Fatal becomes Critical and Verbose
        /// becomes Trace.
        /// </summary>
        private LogLevel TranslateLevel(LogEventLevel logEventLevel)
        {
            switch (logEventLevel)
            {
                case LogEventLevel.Error:
                    return LogLevel.Error;

                case LogEventLevel.Fatal:
                    return LogLevel.Critical;

                case LogEventLevel.Verbose:
                    return LogLevel.Trace;

                case LogEventLevel.Warning:
                    return LogLevel.Warning;

                case LogEventLevel.Information:
                    return LogLevel.Info;

                case LogEventLevel.Debug:
                    return LogLevel.Debug;

                // Only values outside the defined LogEventLevel members reach this branch, and
                // they become LogLevel.None.
                default:
                    return LogLevel.None;
            }
        }
    }
}
