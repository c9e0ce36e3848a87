/*
 * Sends the sample program's records through Log4NetLoggingBackend into a MemoryAppender
 * configured on this assembly's repository. The fact matches level, logger name and rendered
 * message of the captured events, then checks the single error event's exception. Dispose clears
 * the global backend.
 */
using System;
using System.Linq;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using PostSharp.Patterns.Diagnostics.Tests;
using Xunit;

namespace PostSharp.Patterns.Diagnostics.Backends.Log4Net.Tests
{
    public class Log4NetBackendTests : IDisposable
    {
        public void Dispose() => LoggingServices.DefaultBackend = null;

        [Fact]
        public void Records_ReachTheLog4NetAppender()
        {
            var appender = new MemoryAppender();
            BasicConfigurator.Configure( LogManager.GetRepository( Assembly.GetExecutingAssembly() ), appender );

            // The nested initializer sets IncludeExceptionDetails on the backend's existing
            // Options object.
            LoggingServices.DefaultBackend = new Log4NetLoggingBackend { Options = { IncludeExceptionDetails = true } };
            SampleProgram.Run();

            var events = appender.GetEvents().Select( e => $"{e.Level}|{e.LoggerName}|{e.RenderedMessage}" ).ToList();

            Assert.Contains( "INFO|Custom|SampleProgram | Hello world.", events );
            Assert.Contains( "DEBUG|Trace|SampleProgram.Add(a = 3, b = \"four\") | Succeeded: returnValue = 7.", events );
            // The leading spaces before SampleProgram are part of the expected message for this
            // nested payment record.
            Assert.Contains( "DEBUG|Custom|  SampleProgram | Charging 10.5 | Succeeded: Result = approved.", events );

            // Exactly one error event is expected, and it keeps the thrown exception object.
            var error = appender.GetEvents().Single( e => e.Level == log4net.Core.Level.Error );
            Assert.Equal( "disk full", error.ExceptionObject.Message );
        }
    }
}
