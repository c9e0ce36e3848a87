/*
 * Exercises several build-time helpers: state-machine detection, category loggers writing to
 * Trace, recognition of marked intermittent failures and HRESULT exceptions, the async call stack
 * recorded for the debugger, and the effect of PostSharpEnvironment.CurrentProject. With a project
 * set, state-machine queries and portable serialization go to that project's services. Once it is
 * reset to null, the same calls fall back to compiler attributes, and serializing a type that has
 * no serializer fails. Tests that replace global state restore it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using PostSharp.Extensibility;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Serialization;
using PostSharp.Reflection;
using Xunit;

namespace PostSharp.Tests
{
    public class BuildTimeServicesTests
    {
        /// <summary>
        /// The C# compiler turns this into an async state machine marked with
        /// AsyncStateMachineAttribute; the iterator below gets IteratorStateMachineAttribute, and
        /// the plain method gets neither.
        /// </summary>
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
            // Without a weaver project, the kind has to come from the method's own attributes.
            Assert.Equal( expected, method.GetStateMachineKind() );
        }

        private sealed class ListListener : TraceListener
        {
            /// <summary>
            /// Both overloads add to the same list, so each trace call is one entry whichever
            /// overload the logger uses.
            /// </summary>
            public readonly List<string> Lines = new List<string>();

            public override void Write( string message ) => this.Lines.Add( message );

            public override void WriteLine( string message ) => this.Lines.Add( message );
        }

        [Fact]
        public void LoggersAreGivenWhenTheirCategoryIsEnabledAndWriteUnderIt()
        {
            BuildTimeLogger early = null;
            BuildTimeLogger.WhenLoggerEnabled( "TestCategoryA", l => early = l );
            // The callback runs only once the category is enabled, so nothing has happened yet; a
            // category that is not enabled also gives no logger.
            Assert.Null( early );
            Assert.Null( BuildTimeLogger.GetLogger( "TestCategoryB" ) );

            ListListener listener = new ListListener();
            Trace.Listeners.Add( listener );
            try
            {
                // Enabling the category in lowercase still fires the callback registered for
                // "TestCategoryA", and the lines below carry this lowercase spelling as their
                // prefix.
                BuildTimeLogger.Initialize( new[] { "testcategorya" } );
                Assert.NotNull( early );

                using ( early.Activity( "Load" ) )
                {
                    early.WriteLine( "{0} files", 3 );
                }
            }
            finally
            {
                // Removed in finally so the listener does not keep collecting trace output from
                // other tests; the lines checked below were already captured.
                Trace.Listeners.Remove( listener );
            }

            Assert.Equal( "testcategorya: Load: starting.", listener.Lines[0] );
            Assert.Equal( "testcategorya: 3 files", listener.Lines[1] );
            // The activity writes a starting line on entry and a completed line with its duration
            // when it is disposed, framing the message written inside it.
            Assert.StartsWith( "testcategorya: Load: completed in ", listener.Lines[2] );
        }

        [Fact]
        public void IntermittentFailuresAreRecognizedThroughWrappers()
        {
            Exception marked = IntermittentFailureHelper.MarkAsIntermittentFailure( new System.IO.IOException( "locked" ) );
            // The mark is found through an inner exception and inside an AggregateException, but
            // an unmarked IOException with the same message is not recognized.
            Assert.True( IntermittentFailureHelper.IsIntermittentFailure( new InvalidOperationException( "outer", marked ) ) );
            Assert.True( IntermittentFailureHelper.IsIntermittentFailure( new AggregateException( new Exception(), marked ) ) );
            Assert.False( IntermittentFailureHelper.IsIntermittentFailure( new System.IO.IOException( "locked" ) ) );
            // A failing HRESULT throws an exception carrying that same HResult; zero, on the last
            // line, must not throw.
            Exception failure = Assert.ThrowsAny<Exception>( () => HResultHelper.ThrowExceptionForHResult( unchecked( (int) 0x80070005 ) ) );
            Assert.Equal( unchecked( (int) 0x80070005 ), failure.HResult );
            HResultHelper.ThrowExceptionForHResult( 0 );
        }

        [Fact]
        public void TheDebuggerSeesTheAsyncCallsThatTheContextStorageRecords()
        {
            PostSharpDebuggerInterop.ContextStack stored = null;
            var get = PostSharpDebuggerInterop.GetCurrentContext;
            var set = PostSharpDebuggerInterop.SetCurrentContext;
            // The interop reads and writes its context through these static delegates; pointing
            // them at a local makes the context stack observable, and the originals are put back
            // in finally.
            PostSharpDebuggerInterop.GetCurrentContext = _ => stored;
            PostSharpDebuggerInterop.SetCurrentContext = ( _, context ) => stored = context;
            try
            {
                MethodInfo method = typeof(BuildTimeServicesTests).GetMethod( nameof(AsyncMethod), BindingFlags.NonPublic | BindingFlags.Static );
                PostSharpDebuggerInterop.ContextStack frame = null;
                PostSharpDebuggerInterop.BeginAsyncCall( ref frame, method.DeclaringType.TypeHandle, method.MethodHandle, method.DeclaringType.TypeHandle, method.MethodHandle );

                object[][] stack = PostSharpDebuggerInterop.GetAsyncCallStack();

                Assert.Single( stack );
                // After one BeginAsyncCall, the stack holds a single entry whose third element is
                // the metadata token of the method whose handle was passed.
                Assert.Equal( method.MetadataToken, stack[0][2] );
            }
            finally
            {
                PostSharpDebuggerInterop.GetCurrentContext = get;
                PostSharpDebuggerInterop.SetCurrentContext = set;
            }
        }
    
        // A type being woven: it has no serializer yet, the weaver's build-time provider serializes it.
        public sealed class Woven
        {
            public int Value;
        }

        private sealed class WeaverProject : IProject, IReflectionHelperService, IBuildTimeSerializerLocatorFactory
        {
            /// <summary>
            /// Casting this returns any service interface the class implements, and null for any
            /// other.
            /// </summary>
            public T GetService<T>( bool throwIfMissing ) where T : class, IService => this as T;

            public T GetServiceChecked<T>() where T : class, IService => this as T;

            public string EvaluateExpression( string expression ) => expression;

            public Assembly TargetAssembly => typeof(WeaverProject).Assembly;

            public Assembly GetTargetAssembly( bool throwIfMissing ) => this.TargetAssembly;

            public IStateStore StateStore => null;

            public DeclarationIdentifier GetDeclarationIdentifier( MemberInfo member ) => default;

            public SemanticInfo GetSemanticInfo( MemberInfo member ) => default;

            /// <summary>
            /// Returns AsyncIterator for every method, a kind none of the sample methods has, so
            /// that result shows the project answered.
            /// </summary>
            public StateMachineKind GetStateMachineKind( MethodInfo method ) => StateMachineKind.AsyncIterator;

            public ISerializerFactoryProvider Create( ISerializerFactoryProvider next ) => new Provider( next );

            private sealed class Provider : ISerializerFactoryProvider, ISerializerFactory
            {
                public Provider( ISerializerFactoryProvider next ) => this.NextProvider = next;

                public ISerializerFactoryProvider NextProvider { get; }

                public Type GetSurrogateType( Type objectType ) => null;

                /// <summary>
                /// Answers only for Woven, returning itself as the factory; every other type gets
                /// null.
                /// </summary>
                public ISerializerFactory GetSerializerFactory( Type objectType ) => objectType == typeof(Woven) ? this : null;

                public ISerializer CreateSerializer( Type objectType ) => new WovenSerializer();
            }

            private sealed class WovenSerializer : ReferenceTypeSerializer
            {
                public override object CreateInstance( Type type, IArgumentsReader constructorArguments ) => new Woven();

                /// <summary>
                /// Value is written as an initialization argument under the key "Value", which
                /// DeserializeFields reads back onto the instance made by CreateInstance.
                /// </summary>
                public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
                    => initializationArguments.SetValue( "Value", ( (Woven) obj ).Value );

                public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
                    => ( (Woven) obj ).Value = initializationArguments.GetValue<int>( "Value" );
            }
        }

        private static void SetCurrentProject( IProject project )
        {
            // Sets the static property through reflection, hence the null target; passing null as
            // the project resets it, as the test's finally block does.
            typeof(PostSharpEnvironment).GetProperty( nameof(PostSharpEnvironment.CurrentProject) ).SetValue( null, project );
        }

        private static Woven RoundTrip( Woven value )
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            new PortableFormatter().Serialize( value, stream );
            // Rewinds the stream so deserialization reads from the start of what was just written.
            stream.Position = 0;
            return (Woven) new PortableFormatter().Deserialize( stream );
        }

        [Fact]
        public void InsideTheWeaverTheProjectServicesAnswer()
        {
            MethodInfo plain = typeof(BuildTimeServicesTests).GetMethod( nameof(PlainMethod), BindingFlags.NonPublic | BindingFlags.Static );

            SetCurrentProject( new WeaverProject() );
            try
            {
                Assert.Equal( StateMachineKind.AsyncIterator, plain.GetStateMachineKind() );
                // Both answers come from WeaverProject: the plain method reports AsyncIterator,
                // and Woven round-trips through WovenSerializer with 7 coming back.
                Assert.Equal( 7, RoundTrip( new Woven { Value = 7 } ).Value );
            }
            finally
            {
                // Reset in finally so a failing assertion does not leave the project set for other
                // tests.
                SetCurrentProject( null );
            }

            Assert.Equal( StateMachineKind.None, plain.GetStateMachineKind() );
            // Without the project, no serializer exists for Woven, so serializing it throws.
            Assert.Throws<PortableSerializationException>( () => RoundTrip( new Woven() ) );
        }
}
}
