/*
 * Writes log records through FrigateLoggingBackend to a temporary file, then reopens the file with
 * LogFile.OpenReadOnly and checks the activities recorded for the current thread. Each test sets
 * LoggingServices.DefaultBackend, logs, clears the default and disposes the backend, and only then
 * reads the file. Dispose clears the default again and deletes the file after the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Tests;
using PostSharp.Reflection;
using Xunit;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate.Tests
{
    public class FrigateBackendTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives each test instance its own file in the temp directory.
        /// </summary>
        private readonly string path = Path.Combine( Path.GetTempPath(), "frigate-backend-" + Guid.NewGuid().ToString( "N" ) + ".log" );

        public void Dispose()
        {
            // Runs after each test even when an assertion fails, so a failed test doesn't leave
            // its backend installed as the default.
            LoggingServices.DefaultBackend = null;
            File.Delete( this.path );
        }

        private static IEnumerable<ActivityModel> Children( ActivityModel activity )
        {
            // Walks the sibling chain from FirstChild until a child reports IsNull. The end of the
            // chain is a value that reports null, not a C# null reference.
            for ( var child = activity.FirstChild; !child.IsNull; child = child.NextSibling )
            {
                yield return child;
            }
        }

        // Logs the entry of a method the way woven code does, with the same record id at each call.
        private static void LogEntry( int value )
        {
            // Gets the local state of the tracing role's log source for SampleProgram. The backend
            // that opens the context comes from this state.
            var state = LoggingServices.Roles[LoggingRoles.Tracing].GetAbstractSource( typeof(SampleProgram) ).GetLocalState();
            var profile = new LoggingProfile( "default" );
            var memberInfo = new LogMemberInfo( profile, in state, "Square", 1, 0, 0 );
            var context = state.Backend.OpenSyncContext( ref memberInfo );
            var entry = new LogRecordInfo( LogRecordKind.MethodEntry, profile.DefaultOptions, 1001 );
            var builder = context.GetRecordBuilder( ref entry, ref memberInfo );
            // Parameter 0, named x, holds the value, which the reader shows as "Square(x = 2)".
            builder.SetParameter( 0, "x", ParameterKind.Value, "int", value );
            builder.Complete();
            // Disposing the context closes the activity opened for this entry.
            context.Dispose();
        }

        [Fact]
        public void ARecordWrittenTwice_KeepsTheParameterValuesOfEachCall()
        {
            var backend = new FrigateLoggingBackend( this.path );
            LoggingServices.DefaultBackend = backend;
            LogEntry( 2 );
            LogEntry( 3 );
            LoggingServices.DefaultBackend = null;
            backend.Dispose();

            using ( var log = LogFile.OpenReadOnly( this.path ) )
            {
                // Single requires exactly one thread in the file with the test's managed thread
                // id.
                var thread = log.Process.Threads.Single( t => t.ManagedThreadId == Thread.CurrentThread.ManagedThreadId );
                // The two calls share a record id, yet each must keep its own value, 2 then 3, in
                // call order.
                Assert.Equal( new[] { "Square(x = 2)", "Square(x = 3)" }, Children( thread.RootActivity ).Select( a => a.Description.ToString() ) );
            }
        }

        [Fact]
        public void Records_AreWrittenToALogFileAndReadBack()
        {
            var backend = new FrigateLoggingBackend( this.path );
            LoggingServices.DefaultBackend = backend;
            SampleProgram.Run();
            LoggingServices.DefaultBackend = null;
            backend.Dispose();

            using ( var log = LogFile.OpenReadOnly( this.path ) )
            {
                var thread = log.Process.Threads.Single( t => t.ManagedThreadId == Thread.CurrentThread.ManagedThreadId );
                // The children appear in the order SampleProgram.Run produced them: a message,
                // Add, a failed activity, then ProcessOrder.
                var activities = Children( thread.RootActivity ).ToList();

                // The first child is a plain message whose text is stored as its outcome.
                Assert.Equal( "Hello world.", activities[0].Outcome.ToString() );

                var method = activities[1];
                Assert.Equal( ActivityKind.Method, method.ActivityKind );
                Assert.Equal( "Add(a = 3, b = four)", method.Description.ToString() );
                Assert.Equal( "Succeeded: returnValue = 7.", method.Outcome.ToString() );
                Assert.Equal( "Add", method.MethodName.ToString() );

                // The third activity is marked Failed and keeps the message of its exception.
                Assert.Equal( ActivityStatus.Failed, activities[2].Status );
                Assert.Equal( "disk full", activities[2].Exception.Message.ToString() );

                var order = activities[3];
                Assert.Equal( "ProcessOrder(OrderId = 42)", order.Description.ToString() );
                // ProcessOrder must hold exactly one child, the payment activity nested inside it.
                var payment = Assert.Single( Children( order ) );
                Assert.Equal( "Charging 10.5", payment.Description.ToString() );
                Assert.Equal( "Succeeded: Result = approved.", payment.Outcome.ToString() );
            }
        }
    }
}
