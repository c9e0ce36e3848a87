/*
 * Installs an NLog configuration with one rule that sends every level to a MemoryTarget laid out
 * as level, logger and message. It runs the sample program through NLogLoggingBackend and looks
 * for the expected lines. Dispose clears the global backend.
 */
using System;
using NLog;
using NLog.Config;
using NLog.Targets;
using PostSharp.Patterns.Diagnostics.Tests;
using Xunit;

namespace PostSharp.Patterns.Diagnostics.Backends.NLog.Tests
{
    public class NLogBackendTests : IDisposable
    {
        public void Dispose() => LoggingServices.DefaultBackend = null;

        [Fact]
        public void Records_ReachTheNLogTarget()
        {
            var target = new MemoryTarget { Layout = "${level}|${logger}|${message}" };
            var configuration = new LoggingConfiguration();
            configuration.AddRuleForAllLevels( target );
            // Assigning LogManager.Configuration replaces any earlier NLog setup for the process.
            LogManager.Configuration = configuration;

            LoggingServices.DefaultBackend = new NLogLoggingBackend();
            SampleProgram.Run();

            Assert.Contains( "Info|Custom|SampleProgram|Hello world.", target.Logs );
            Assert.Contains( "Debug|Trace|SampleProgram.Add(a = 3, b = \"four\")|Starting.", target.Logs );
            Assert.Contains( "Debug|Custom|SampleProgram.ProcessOrder(OrderId = 42)|Succeeded.", target.Logs );
            // Only the start is compared, so whatever follows the message does not affect the
            // match.
            Assert.Contains( target.Logs, l => l.StartsWith( "Error|Custom|SampleProgram|Cannot open data.txt", StringComparison.Ordinal ) );
        }
    }
}
