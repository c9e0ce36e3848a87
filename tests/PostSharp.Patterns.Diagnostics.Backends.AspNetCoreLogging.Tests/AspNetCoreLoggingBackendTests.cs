/*
 * Routes the sample program's records through AspNetCoreLoggingLoggingBackend into a
 * LoggerFactory. The factory's only provider stores each log call as one line of bar-separated
 * fields: level, category, event id, message and exception message. The fact then looks for the
 * lines made by a custom message, a traced method entry and a failure. Dispose resets the global
 * default backend so later tests do not inherit it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using PostSharp.Patterns.Diagnostics.Tests;
using Xunit;

namespace PostSharp.Patterns.Diagnostics.Backends.AspNetCoreLogging.Tests
{
    public class AspNetCoreLoggingBackendTests : IDisposable
    {
        public void Dispose() => LoggingServices.DefaultBackend = null;

        private sealed class ListProvider : ILoggerProvider
        {
            /// <summary>
            /// Shared by every logger the provider creates, so all categories end up in one list.
            /// </summary>
            public List<string> Lines { get; } = new List<string>();

            public ILogger CreateLogger( string categoryName ) => new ListLogger( this.Lines, categoryName );

            public void Dispose()
            {
            }

            private sealed class ListLogger : ILogger
            {
                private readonly List<string> lines;
                private readonly string category;

                public ListLogger( List<string> lines, string category )
                {
                    this.lines = lines;
                    this.category = category;
                }

                public IDisposable BeginScope<TState>( TState state ) => null;

                /// <summary>
                /// Every level is enabled, so nothing is filtered out before reaching the list.
                /// </summary>
                public bool IsEnabled( Microsoft.Extensions.Logging.LogLevel logLevel ) => true;

                public void Log<TState>( Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter )
                    => this.lines.Add( $"{logLevel}|{this.category}|{eventId.Id}|{formatter( state, null )}|{exception?.Message}" );
            }
        }

        [Fact]
        public void Records_ReachTheLoggerFactory()
        {
            var provider = new ListProvider();
            var factory = new LoggerFactory();
            factory.AddProvider( provider );

            // The nested initializer sets IncludeExceptionDetails on the backend's existing
            // FormattingOptions object.
            LoggingServices.DefaultBackend = new AspNetCoreLoggingLoggingBackend( factory ) { FormattingOptions = { IncludeExceptionDetails = true } };
            SampleProgram.Run();

            // Custom records are expected under category "Custom" with event id 128, and traced
            // method records under "Trace" with event id 2.
            Assert.Contains( "Information|Custom|128|SampleProgram | Hello world.|", provider.Lines );
            Assert.Contains( "Debug|Trace|2|SampleProgram.Add(a = 3, b = \"four\") | Starting.|", provider.Lines );
            // The error line is matched by its start and its end because the text between them is
            // not fixed.
            Assert.Contains( provider.Lines, l => l.StartsWith( "Error|Custom|128|SampleProgram | Cannot open data.txt", StringComparison.Ordinal ) && l.EndsWith( "|disk full", StringComparison.Ordinal ) );
        }
    }
}
