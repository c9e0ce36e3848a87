/*
 * Runs the sample program through SerilogLoggingBackend into a Serilog logger whose only sink
 * keeps every LogEvent. It then checks both the rendered text and the structured properties of the
 * events. Dispose clears the global backend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Patterns.Diagnostics.Tests;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog.Tests
{
    public class SerilogBackendTests : IDisposable
    {
        public void Dispose() => LoggingServices.DefaultBackend = null;

        private sealed class ListSink : ILogEventSink
        {
            public List<LogEvent> Events { get; } = new List<LogEvent>();

            public void Emit( LogEvent logEvent ) => this.Events.Add( logEvent );
        }

        [Fact]
        public void Records_BecomeStructuredSerilogEvents()
        {
            var sink = new ListSink();
            // The Verbose minimum keeps the Debug records from traced methods from being dropped.
            var logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink( sink ).CreateLogger();

            LoggingServices.DefaultBackend = new SerilogLoggingBackend( logger );
            SampleProgram.Run();

            // RenderMessage substitutes the property values into each event's template.
            var rendered = sink.Events.Select( e => e.RenderMessage() ).ToList();
            Assert.Contains( "SampleProgram | Hello world.", rendered );
            Assert.Contains( "SampleProgram.Add(a = 3, b = \"four\") | Succeeded: returnValue = 7.", rendered );

            // The parameters and the return value are properties of the events, not only text.
            var success = sink.Events.Single( e => e.RenderMessage().Contains( "returnValue = 7" ) );
            Assert.Equal( LogEventLevel.Debug, success.Level );
            // Both values are compared as the strings "7" and "3", not as numbers.
            Assert.Equal( "7", ( (ScalarValue) success.Properties["ReturnValue"] ).Value );
            Assert.Equal( "3", ( (ScalarValue) success.Properties["a"] ).Value );
            // SourceContext holds the full name of the sample type.
            Assert.Equal( "PostSharp.Patterns.Diagnostics.Tests.SampleProgram", ( (ScalarValue) success.Properties["SourceContext"] ).Value );

            // Single requires the sample to produce exactly one error event.
            var error = sink.Events.Single( e => e.Level == LogEventLevel.Error );
            Assert.Equal( "disk full", error.Exception.Message );
        }
    }
}
