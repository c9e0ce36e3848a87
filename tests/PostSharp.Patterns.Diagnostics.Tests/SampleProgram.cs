using System;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Reflection;
using static PostSharp.Patterns.Diagnostics.FormattedMessageBuilder;
using static PostSharp.Patterns.Diagnostics.SemanticMessageBuilder;

// The logging tests run one at a time: the default backend is process-wide.
[assembly: Xunit.CollectionBehavior( DisableTestParallelization = true )]

namespace PostSharp.Patterns.Diagnostics.Tests
{
    /// <summary>
    /// A program that logs the way the tests expect: a message, a method logged the way the weaver instruments it
    /// (entry with parameters, exit with the return value), an exception, and an activity with a nested one.
    /// </summary>
    public static class SampleProgram
    {
        private static readonly LogSource logSource = LogSource.Get( typeof(SampleProgram) );
        private static readonly LoggingProfile profile = new LoggingProfile( "default" );

        public static void Run()
        {
            logSource.Info.Write( Formatted( "Hello {Name}", "world" ) );

            Add( 3, "four" );

            logSource.Error.Write( Formatted( "Cannot open {File}", "data.txt" ), new InvalidOperationException( "disk full" ) );

            using ( var order = logSource.Default.OpenActivity( Semantic( "ProcessOrder", "OrderId", 42 ) ) )
            {
                using ( var payment = logSource.Default.OpenActivity( Formatted( "Charging {Amount}", 10.5 ) ) )
                {
                    payment.SetResult( "approved" );
                }

                order.SetSuccess();
            }
        }

        /// <summary>
        /// A method with the logging code that the weaver adds to it.
        /// </summary>
        public static int Add( int a, string b )
        {
            var source = LoggingServices.Roles[LoggingRoles.Tracing].GetAbstractSource( typeof(SampleProgram) );
            var state = source.GetLocalState();
            var memberInfo = new LogMemberInfo( profile, in state, nameof(Add), 2, 1, 0 );
            SyncMethodLoggingContext context = null;

            if ( state.IsEnabled( profile.DefaultOptions.Level ) )
            {
                context = state.Backend.OpenSyncContext( ref memberInfo );
                var entry = new LogRecordInfo( LogRecordKind.MethodEntry, profile.DefaultOptions, context.Id );
                var builder = context.GetRecordBuilder( ref entry, ref memberInfo );
                builder.SetParameter( 0, "a", ParameterKind.Value, "int", a );
                builder.SetParameter( 1, "b", ParameterKind.Value, "string", b );
                builder.Complete();
            }

            var result = a + b.Length;

            if ( context != null )
            {
                var success = new LogRecordInfo( LogRecordKind.MethodSuccess, profile.DefaultOptions, context.Id );
                var builder = context.GetRecordBuilder( ref success, ref memberInfo );
                builder.SetReturnValue( 0, null, "int", result );
                builder.Complete();
                context.Dispose();
            }

            return result;
        }
    }
}
