using System.Diagnostics;
using System.IO;
using PostSharp.Patterns.Diagnostics;
using Xunit;
using static PostSharp.Patterns.Diagnostics.FormattedMessageBuilder;
using static PostSharp.Patterns.Diagnostics.SemanticMessageBuilder;

namespace PostSharp.Patterns.Common.Tests
{
    public class LogSourceWithoutBackendTests
    {
        [Fact]
        public void WithoutTheLoggingLibrary_TheManualApiRunsAndWritesNothingUnconfigured()
        {
            // The logging library is not loaded: the service locator holds the default logger factory, whose trace
            // source (named after the role) is off unless the application configuration turns it on.
            var output = new StringWriter();
            var listener = new TextWriterTraceListener( output );
            Trace.Listeners.Add( listener );

            try
            {
                var source = LogSource.Get( typeof(LogSourceWithoutBackendTests) );

                source.Info.Write( Formatted( "Hidden {Value}", 1 ) );
                Assert.False( source.Info.IsEnabled );

                using ( var activity = source.Default.OpenActivity( Semantic( "Work", "Id", 7 ) ) )
                {
                    activity.SetSuccess();
                }

                listener.Flush();
                Assert.Equal( "", output.ToString() );
            }
            finally
            {
                Trace.Listeners.Remove( listener );
            }
        }
    }
}
