/*
 * Checks how logging reacts to failures. A backend whose console writer throws is switched off,
 * and the exception does not reach the caller. A format string with an unfilled placeholder leaves
 * the backend working. Dispose restores the console and clears the default backend, because every
 * test shares both.
 */
using System;
using System.IO;
using System.Text;
using PostSharp.Patterns.Diagnostics.Backends.Console;
using Xunit;
using static PostSharp.Patterns.Diagnostics.FormattedMessageBuilder;

namespace PostSharp.Patterns.Diagnostics.Tests
{
    public class LoggingErrorTests : IDisposable
    {
        private static readonly LogSource logSource = LogSource.Get( typeof(LoggingErrorTests) );
        /// <summary>
        /// Captured when xUnit constructs the instance, before a test replaces Console.Out, and
        /// restored in Dispose.
        /// </summary>
        private readonly TextWriter oldOut = System.Console.Out;

        public void Dispose()
        {
            System.Console.SetOut( this.oldOut );
            LoggingServices.DefaultBackend = null;
        }

        private sealed class FailingWriter : TextWriter
        {
            public override Encoding Encoding => Encoding.UTF8;

            /// <summary>
            /// TextWriter's other Write overloads route down to Write(char), so any text written
            /// here throws IOException.
            /// </summary>
            public override void Write( char value ) => throw new IOException( "The console is gone." );
        }

        [Fact]
        public void FailingBackend_IsDisabledAndTheProgramGoesOn()
        {
            var backend = new ConsoleLoggingBackend { Options = { Theme = ConsoleThemes.None } };
            LoggingServices.DefaultBackend = backend;
            System.Console.SetOut( new FailingWriter() );

            logSource.Info.Write( Formatted( "Hello" ) );

            // Write returned normally, yet afterwards both the backend and the source's Info level
            // report that they are disabled.
            Assert.False( backend.IsEnabled );
            Assert.False( logSource.Info.IsEnabled );
        }

        [Fact]
        public void WrongFormattingString_KeepsTheBackendEnabled()
        {
            var output = new StringWriter();
            System.Console.SetOut( output );
            var backend = new ConsoleLoggingBackend { Options = { Theme = ConsoleThemes.None } };
            LoggingServices.DefaultBackend = backend;

            // The format names two placeholders but only one value is supplied.
            logSource.Info.Write( Formatted( "{Name} and {Missing}", "one" ) );
            logSource.Info.Write( Formatted( "Still {Name}", "here" ) );

            Assert.True( backend.IsEnabled );
            // The second message still comes out in full, which shows the first failure did not
            // switch the backend off.
            Assert.Contains( "Still here.", output.ToString() );
        }
    }
}
