/*
 * Checks that an XML logging file passed to ConsoleLoggingBackend.ConfigureFromXml changes which
 * records the sample program writes. It also checks that malformed files raise an
 * ArgumentException whose message names the problem. Each instance works in its own temporary
 * directory, created in the constructor and deleted in Dispose, which also resets the global
 * backend. RunWithConsole redirects Console.Out to a string while the sample runs, restores it
 * even if the run throws, and returns everything written.
 */
using System;
using System.IO;
using System.Xml.Linq;
using PostSharp.Patterns.Diagnostics.Backends.Console;
using Xunit;

namespace PostSharp.Patterns.Diagnostics.Tests
{
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// A GUID keeps the directories of different instances apart.
        /// </summary>
        private readonly string directory = Path.Combine( Path.GetTempPath(), "logging-configuration-" + Guid.NewGuid().ToString( "N" ) );

        public ConfigurationTests() => Directory.CreateDirectory( this.directory );

        public void Dispose()
        {
            LoggingServices.DefaultBackend = null;
            Directory.Delete( this.directory, true );
        }

        private string WriteFile( string content )
        {
            // The file name is always the same, so each call overwrites the previous content.
            var path = Path.Combine( this.directory, "logging.config" );
            File.WriteAllText( path, content );
            return path;
        }

        private static string RunWithConsole( ConsoleLoggingBackend backend )
        {
            var output = new StringWriter();
            var oldOut = System.Console.Out;
            // Swapping Console.Out captures what the backend prints during the run.
            System.Console.SetOut( output );

            try
            {
                LoggingServices.DefaultBackend = backend;
                SampleProgram.Run();
            }
            finally
            {
                // Restored in finally so that later code writes to the real console even after a
                // failure.
                System.Console.SetOut( oldOut );
            }

            return output.ToString();
        }

        [Fact]
        public void XmlFile_ChangesWhatIsLogged()
        {
            var path = this.WriteFile(
                @"<logging>
                    <verbosity level='Error'>
                      <source role='Trace' name='PostSharp.Patterns.Diagnostics.Tests.SampleProgram' level='Debug' />
                    </verbosity>
                  </logging>" );

            var backend = new ConsoleLoggingBackend { Options = { Theme = ConsoleThemes.None } };
            backend.ConfigureFromXml( XDocument.Load( path ) );

            var output = RunWithConsole( backend );

            // Errors pass the global level; Debug records pass only for the configured source (the traced method).
            Assert.Contains( "Cannot open data.txt", output );
            // Add is traced under the Trace role at Debug, which the source element lets through
            // for the sample type.
            Assert.Contains( "SampleProgram.Add(a = 3, b = \"four\") | Succeeded", output );
            Assert.DoesNotContain( "Hello world", output );
            // Hello world (Info) and ProcessOrder (Debug) are both Custom records, which the Trace
            // source rule does not cover, so the Error level hides them.
            Assert.DoesNotContain( "ProcessOrder", output );
        }

        /// <summary>
        /// Each row pairs a bad file with part of the expected error: a wrong root element, a wrong
        /// child name under transactions, and a conditional policy with no type.
        /// </summary>
        [Theory]
        [InlineData( "<configuration />", "An element of name 'logging' is expected." )]
        [InlineData( "<logging><transactions><rule /></transactions></logging>", "The element name is expected to be 'policy'." )]
        [InlineData( "<logging><transactions><policy if='t.Level == 1' sample='true' /></transactions></logging>", "Only the default policy can be untyped." )]
        public void BadConfigurationFile_ShowsTheLibraryError( string content, string message )
        {
            var path = this.WriteFile( content );
            var backend = new ConsoleLoggingBackend();

            // ThrowsAny also accepts subclasses of ArgumentException, so the library may raise a
            // more specific type.
            var exception = Assert.ThrowsAny<ArgumentException>( () => backend.ConfigureFromXml( XDocument.Load( path ), true ) );

            // Contains rather than Equal, so extra text around the library's message does not fail
            // the case.
            Assert.Contains( message, exception.Message );
        }
    }
}
