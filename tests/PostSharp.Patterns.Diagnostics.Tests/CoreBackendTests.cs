/*
 * Runs SampleProgram, or single log calls, under the core logging backends and checks the text
 * each one writes. The backends are console, audit, trace, trace source, and a multiplexer of
 * console and trace. Most tests capture output by redirecting Console.Out or adding a
 * TextWriterTraceListener, then undo that in a finally block. AssertRecords checks that expected
 * fragments occur in the output in the given order. Dispose resets LoggingServices.DefaultBackend
 * after every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PostSharp.Patterns.Diagnostics.Backends.Console;
using PostSharp.Patterns.Diagnostics.Backends.Multiplexer;
using PostSharp.Patterns.Diagnostics.Backends.Trace;
using PostSharp.Patterns.Diagnostics.Backends.TraceSource;
using Xunit;

namespace PostSharp.Patterns.Diagnostics.Tests
{
    public class CoreBackendTests : IDisposable
    {
        public void Dispose() => LoggingServices.DefaultBackend = null;

        /// <summary>
        /// The console lines SampleProgram.Run is expected to write with no theme. The indented "
        /// SampleProgram" lines are the payment activity nested in ProcessOrder. Both the console
        /// test and the multiplexer test use this list.
        /// </summary>
        private static readonly string[] expectedRecords =
        {
            "Custom | SampleProgram | Hello world.",
            "Trace  | SampleProgram.Add(a = 3, b = \"four\") | Starting.",
            "Trace  | SampleProgram.Add(a = 3, b = \"four\") | Succeeded: returnValue = 7.",
            "Custom | SampleProgram | Cannot open data.txt, exception = {System.InvalidOperationException}.",
            "System.InvalidOperationException: disk full",
            "Custom | SampleProgram.ProcessOrder(OrderId = 42) | Starting.",
            "Custom |   SampleProgram | Charging 10.5 | Starting.",
            "Custom |   SampleProgram | Charging 10.5 | Succeeded: Result = approved.",
            "Custom | SampleProgram.ProcessOrder(OrderId = 42) | Succeeded."
        };

        /// <summary>
        /// Searches ordinally from the end of the previous match, so fragments must appear in order
        /// and must not overlap; other text may lie between them. For output "ABxC" with "A", "C":
        /// A is found at 0, the search resumes at 1, and C is found at 3.
        /// </summary>
        private static void AssertRecords( string output, params string[] expected )
        {
            var position = 0;

            foreach ( var record in expected )
            {
                var index = output.IndexOf( record, position, StringComparison.Ordinal );
                Assert.True( index >= 0, $"Record not found (in order): {record}\n--- output ---\n{output}" );
                position = index + record.Length;
            }
        }

        [Fact]
        public void ConsoleBackend_WritesTheRecordsOfTheProgram()
        {
            var output = new StringWriter();
            var oldOut = System.Console.Out;
            System.Console.SetOut( output );

            try
            {
                // The expected strings assume the plain None theme.
                LoggingServices.DefaultBackend = new ConsoleLoggingBackend { Options = { Theme = ConsoleThemes.None } };
                SampleProgram.Run();
            }
            finally
            {
                System.Console.SetOut( oldOut );
            }

            AssertRecords( output.ToString(), expectedRecords );
            // The error record also carries the Error level column, which the fragments in
            // expectedRecords leave out.
            Assert.Contains( "Error   | Custom | SampleProgram | Cannot open", output.ToString() );
        }

        [Fact]
        public void ConsoleBackend_WritesEachLineOfAnExceptionWithWindowsLineBreaksOnce()
        {
            var output = new StringWriter();
            var oldOut = System.Console.Out;
            System.Console.SetOut( output );

            try
            {
                LoggingServices.DefaultBackend = new ConsoleLoggingBackend { Options = { Theme = ConsoleThemes.None } };
                // The exception message contains a Windows line break between "disk" and "full".
                LogSource.Get( typeof(SampleProgram) ).Error.Write( FormattedMessageBuilder.Formatted( "Cannot open" ), new InvalidOperationException( "disk\r\nfull" ) );
            }
            finally
            {
                System.Console.SetOut( oldOut );
            }

            // Each line of the message must be followed by Environment.NewLine, in order.
            AssertRecords( output.ToString(), "System.InvalidOperationException: disk" + Environment.NewLine, "full" + Environment.NewLine );
        }

        [Fact]
        public void HierarchicalIds_OfChildrenOpenedUnderANewVerbosity_AreNotReused()
        {
            // Hierarchical id generation is the mode under test.
            var backend = new ConsoleLoggingBackend { Options = { Theme = ConsoleThemes.None, ContextIdGenerationStrategy = ContextIdGenerationStrategy.Hierarchical } };
            LoggingServices.DefaultBackend = backend;
            var source = LogSource.Get( typeof(SampleProgram) );

            using ( source.Default.OpenActivity( FormattedMessageBuilder.Formatted( "Parent" ) ) )
            {
                long first;
                using ( var child = source.Default.OpenActivity( FormattedMessageBuilder.Formatted( "First" ) ) )
                    first = ( (Contexts.LoggingContext) child.Context ).Id;

                // While a new verbosity configuration is in use, the second child of the same
                // parent must get an id different from the first child's.
                using ( backend.CreateVerbosityConfiguration().Use() )
                using ( var child = source.Default.OpenActivity( FormattedMessageBuilder.Formatted( "Second" ) ) )
                    Assert.NotEqual( first, ( (Contexts.LoggingContext) child.Context ).Id );
            }
        }

        [Fact]
        public void AuditBackend_PublishesTheTextOfTheRecord()
        {
            var texts = new System.Collections.Generic.List<string>();
            // RecordPublished is a static event, so the handler is removed in finally; otherwise
            // it would outlive the test.
            EventHandler<Audit.AuditRecordEventArgs> handler = ( sender, e ) => texts.Add( e.Record.Text );
            Audit.AuditServices.RecordPublished += handler;

            try
            {
                LoggingServices.DefaultBackend = new Backends.Audit.AuditBackend();
                // Calls Add directly; only its success record is checked.
                SampleProgram.Add( 3, "four" );
            }
            finally
            {
                Audit.AuditServices.RecordPublished -= handler;
            }

            Assert.Contains( texts, t => t.Contains( "Succeeded: returnValue = 7." ) );
        }

        [Fact]
        public void TraceBackend_WritesToTheTraceListeners()
        {
            var output = new StringWriter();
            var listener = new TextWriterTraceListener( output );
            // Trace.Listeners is process-wide, so the listener is removed in finally.
            Trace.Listeners.Add( listener );

            try
            {
                LoggingServices.DefaultBackend = new TraceLoggingBackend();
                SampleProgram.Run();
                // Flushes the listeners before the captured output is read.
                Trace.Flush();
            }
            finally
            {
                Trace.Listeners.Remove( listener );
            }

            AssertRecords( output.ToString(), "Information: 0 : SampleProgram | Hello world.", "Information: 0 : SampleProgram.Add(a = 3, b = \"four\") | Starting.",
                           "Error: 0 : SampleProgram | Cannot open data.txt, exception = {System.InvalidOperationException}.",
                           "Information: 0 :   SampleProgram | Charging 10.5 | Succeeded: Result = approved." );
        }

        [Fact]
        public void TraceSourceBackend_WritesToTheTraceSourceOfTheType()
        {
            var output = new StringWriter();
            var traceSource = TraceSourceLoggingBackend.GetTraceSource( typeof(SampleProgram).FullName );
            // The trace source is named after SampleProgram's full name. Level All lets the
            // Verbose records through.
            traceSource.Switch.Level = SourceLevels.All;
            traceSource.Listeners.Add( new TextWriterTraceListener( output ) );

            LoggingServices.DefaultBackend = new TraceSourceLoggingBackend();
            SampleProgram.Run();
            traceSource.Flush();

            // Trace source output carries its own event type and id columns. The last fragment
            // only checks that some Verbose record with that id follows the error.
            AssertRecords( output.ToString(), "Information: 128 : SampleProgram | Hello world.", "Verbose: 2 : SampleProgram.Add(a = 3, b = \"four\") | Starting.",
                           "Error: 128 : SampleProgram | Cannot open data.txt", "Verbose: 1024 : " );
        }

        [Fact]
        public void Multiplexer_WritesEachRecordToBothBackends()
        {
            var output = new StringWriter();
            var oldOut = System.Console.Out;
            System.Console.SetOut( output );
            var traceOutput = new StringWriter();
            var listener = new TextWriterTraceListener( traceOutput );
            Trace.Listeners.Add( listener );

            try
            {
                // Each record is sent to both the console backend and the trace backend.
                LoggingServices.DefaultBackend = new MultiplexerBackend(
                    new ConsoleLoggingBackend { Options = { Theme = ConsoleThemes.None } },
                    new TraceLoggingBackend() );
                SampleProgram.Run();
                Trace.Flush();
            }
            finally
            {
                System.Console.SetOut( oldOut );
                Trace.Listeners.Remove( listener );
            }

            AssertRecords( output.ToString(), expectedRecords );
            // The console side must match the full list, while the trace side is only checked for
            // the final ProcessOrder line.
            Assert.Contains( "SampleProgram.ProcessOrder(OrderId = 42) | Succeeded.", traceOutput.ToString() );
        }
    }
}
