using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using PostSharp.Aspects.Internals;
using PostSharp.VisualStudio.Debugging.Common.Reflection;
using PostSharp.VisualStudio.Debugging.Server.DkmWrappers;
using Xunit;

namespace PostSharp.VisualStudio.Debugging.Server.Tests
{
    // The metadata reader, as the debugger reads a module of the debuggee: an assembly with what the weaver writes (the
    // moved source body marked with its source method, an async aspect method) beside plain methods, read through the
    // engine's metadata import of the loaded module.
    public class ReflectionTests
    {
        private const string Source = @"
using System.Threading.Tasks;
using PostSharp.Aspects.Internals;

namespace Sample
{
    public class Program
    {
        public int Compute() => this.ComputeCore();

        [DebuggerSourceMethod( {0} )]
        private int ComputeCore() => 42;

        public async Task<int> ComputeAsync()
        {
            await Task.Yield();
            return 1;
        }
    }

    public class Aspect
    {
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.StepOver )]
        public async Task OnEntryAsync()
        {
            await Task.Yield();
        }
    }
}";

        private static IReflectedModule module;

        private static IReflectedModule Module => module ??= ReadModule( CompileSample() );

        // Compiles the sample twice: the second time with the token of the source method, which the first gives.
        private static string CompileSample()
        {
            var path = Path.Combine( Path.GetTempPath(), "ReflectionTests." + Guid.NewGuid().ToString( "N" ) + ".dll" );
            Compile( Source.Replace( "{0}", "0" ), path );

            int token;
            using ( var peReader = new PEReader( new MemoryStream( File.ReadAllBytes( path ) ) ) )
            {
                var reader = peReader.GetMetadataReader();
                token = reader.MethodDefinitions.Select( h => (handle: h, name: reader.GetString( reader.GetMethodDefinition( h ).Name )) )
                              .Where( m => m.name == "Compute" ).Select( m => MetadataTokens.GetToken( m.handle ) ).Single();
            }

            Compile( Source.Replace( "{0}", "0x" + token.ToString( "X8" ) ), path );
            return path;
        }

        private static void Compile( string source, string path )
        {
            var compilation = CSharpCompilation.Create( "Sample", new[] { CSharpSyntaxTree.ParseText( source ) },
                new[] { typeof(object), typeof(DebuggerSourceMethodAttribute) }.Select( t => MetadataReference.CreateFromFile( t.Assembly.Location ) ),
                new CSharpCompilationOptions( OutputKind.DynamicallyLinkedLibrary ) );
            var result = compilation.Emit( path );
            Assert.True( result.Success, string.Join( Environment.NewLine, result.Diagnostics ) );
        }

        // The module as the engine hands it to the extension: loaded in a runtime instance, its metadata read from its file.
        private static IReflectedModule ReadModule( string path )
        {
            var runtimeInstance = new DkmClrRuntimeInstance( new DkmProcess( new DkmEngineSettings( false ) ) );
            var moduleInstance = new DkmClrModuleInstance( runtimeInstance, null, path, Guid.NewGuid() );
            runtimeInstance.Modules.Add( moduleInstance );
            var provider = DkmClrRuntimeInstanceWrapper.Get( runtimeInstance ).GetReflectionProvider();
            return provider.GetModule( DkmClrModuleInstanceWrapper.Get( moduleInstance ) );
        }

        [Fact]
        public void WovenMethodsAreRecognized()
        {
            // The body the weaver moved names the method of the source code, which the call stack shows in its place.
            var moved = Module.FindTypeDef( "Sample.Program" ).FindMethod( "ComputeCore" );
            Assert.Equal( "Compute", moved.SourceMethod?.Name );

            // The state machine of an async aspect method is aspect code, with the aspect method's step-over behaviour.
            var aspectMethod = Module.FindTypeDef( "Sample.Aspect" ).FindMethod( "OnEntryAsync" );
            Assert.True( aspectMethod.IsAspectMethod );
            Assert.Equal( DebuggerStepOverAspectBehavior.StepOver, aspectMethod.StepOverAspectBehavior );
            var moveNext = aspectMethod.AsyncMoveNextMethod;
            Assert.Equal( "MoveNext", moveNext?.Name );
            Assert.True( moveNext.IsAsyncMoveNextMethod );
            Assert.True( moveNext.IsAspectMethod );
        }

        [Fact]
        public void PlainMethodsAreNotAspectCode()
        {
            var type = Module.FindTypeDef( "Sample.Program" );
            var method = type.FindMethod( "Compute" );
            Assert.Null( method.SourceMethod );
            Assert.False( method.IsAspectMethod );
            Assert.False( method.IsAspectGeneratedCode );

            var moveNext = type.FindMethod( "ComputeAsync" ).AsyncMoveNextMethod;
            Assert.True( moveNext.IsAsyncMoveNextMethod );
            Assert.False( moveNext.IsAspectMethod );
        }
    }
}
