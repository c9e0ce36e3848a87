using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Reflection;
using Xunit;

namespace PostSharp.Tests
{
    public class BuildTimeServicesTests
    {
        private static async Task<int> AsyncMethod()
        {
            await Task.Yield();
            return 1;
        }

        private static IEnumerable<int> IteratorMethod()
        {
            yield return 1;
        }

        private static int PlainMethod() => 1;

        [Theory]
        [InlineData( nameof(AsyncMethod), StateMachineKind.Async )]
        [InlineData( nameof(IteratorMethod), StateMachineKind.Iterator )]
        [InlineData( nameof(PlainMethod), StateMachineKind.None )]
        public void StateMachineKindComesFromTheCompilerAttributesOutsideTheWeaver( string methodName, StateMachineKind expected )
        {
            MethodInfo method = typeof(BuildTimeServicesTests).GetMethod( methodName, BindingFlags.NonPublic | BindingFlags.Static );
            Assert.Equal( expected, method.GetStateMachineKind() );
        }

        private sealed class ListListener : TraceListener
        {
            public readonly List<string> Lines = new List<string>();

            public override void Write( string message ) => this.Lines.Add( message );

            public override void WriteLine( string message ) => this.Lines.Add( message );
        }

        [Fact]
        public void LoggersAreGivenWhenTheirCategoryIsEnabledAndWriteUnderIt()
        {
            BuildTimeLogger early = null;
            BuildTimeLogger.WhenLoggerEnabled( "TestCategoryA", l => early = l );
            Assert.Null( early );
            Assert.Null( BuildTimeLogger.GetLogger( "TestCategoryB" ) );

            ListListener listener = new ListListener();
            Trace.Listeners.Add( listener );
            try
            {
                BuildTimeLogger.Initialize( new[] { "testcategorya" } );
                Assert.NotNull( early );

                using ( early.Activity( "Load" ) )
                {
                    early.WriteLine( "{0} files", 3 );
                }
            }
            finally
            {
                Trace.Listeners.Remove( listener );
            }

            Assert.Equal( "testcategorya: Load: starting.", listener.Lines[0] );
            Assert.Equal( "testcategorya: 3 files", listener.Lines[1] );
            Assert.StartsWith( "testcategorya: Load: completed in ", listener.Lines[2] );
        }

        [Fact]
        public void IntermittentFailuresAreRecognizedThroughWrappers()
        {
            Exception marked = IntermittentFailureHelper.MarkAsIntermittentFailure( new System.IO.IOException( "locked" ) );
            Assert.True( IntermittentFailureHelper.IsIntermittentFailure( new InvalidOperationException( "outer", marked ) ) );
            Assert.True( IntermittentFailureHelper.IsIntermittentFailure( new AggregateException( new Exception(), marked ) ) );
            Assert.False( IntermittentFailureHelper.IsIntermittentFailure( new System.IO.IOException( "locked" ) ) );
            Exception failure = Assert.ThrowsAny<Exception>( () => HResultHelper.ThrowExceptionForHResult( unchecked( (int) 0x80070005 ) ) );
            Assert.Equal( unchecked( (int) 0x80070005 ), failure.HResult );
            HResultHelper.ThrowExceptionForHResult( 0 );
        }
    }
}
