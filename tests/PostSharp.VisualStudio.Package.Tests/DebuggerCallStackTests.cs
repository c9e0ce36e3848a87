/*
 * Builds a small woven assembly with the runtime library's debugger attributes, passes its two
 * methods to the package's call-stack filter as the frames of a stopped thread, and checks the
 * names and flags the filter returns. The static constructor points the options catalogue at
 * TestOptions, so the filter's initialization finds filtering turned on. The module is compiled
 * twice so that each method's attribute can carry the other method's metadata token. The result is
 * written to a temporary file that the debugger's module instance points to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using Microsoft.VisualStudio.Debugger.Evaluation;
using PostSharp.Aspects.Internals;
using PostSharp.VisualStudio.Debugging.Client;
using PostSharp.VisualStudio.Debugging.Server;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.SolutionOptions;
using Xunit;

namespace PostSharp.VisualStudio.Package.Tests
{
    // The IDE's debugger engine walks the stack of a stopped thread and asks the package's call-stack filter for each
    // frame. A woven method (its body moved by the weaver into another method, the attributes of the runtime library
    // linking the two) shows as [Intercepted], and the frame of the moved body takes the source method's name.
    public sealed class DebuggerCallStackTests
    {
        // The option sets that the locator hands the debugger services: the call stack filtered, aspects not stepped over.
        public sealed class TestOptions : AsyncInitializedObject, IDebuggerOptions, IAdvancedOptions, ISolutionOptions
        {
            public bool StepOverAspects { get; set; }

            public bool FilterCallStack { get; set; } = true;

            public bool LogEnabled { get; set; }

            public int DelayAfterSymbolFileChanged { get; set; }

            public bool SolutionWideProcessingEnabled { get; set; }

            public DebuggerExtensionsMode DebuggerExtensionsMode { get; set; } = DebuggerExtensionsMode.Enabled;

            /// <summary>
            /// Not editable: GetEditable hands back this same object, and Save only raises Changed,
            /// so nothing is stored anywhere.
            /// </summary>
            public bool IsEditable => false;

            public IOptions GetEditable() => this;

            public event EventHandler Changed;

            public void Save() => this.Changed?.Invoke( this, EventArgs.Empty );
        }

        /// <summary>
        /// The placeholders are filled with String.Replace rather than String.Format, because the
        /// namespace and class braces would make Format reject the text. {0} becomes the moved
        /// body's token and {1} the woven method's token.
        /// </summary>
        private const string Code = @"
using PostSharp.Aspects.Internals;

namespace Bank
{
    public class Account
    {
        [DebuggerTargetMethod( {0} )]
        public void Deposit() => this.DepositOriginal();

        [DebuggerSourceMethod( {1} )]
        private void DepositOriginal() { }
    }
}
";

        /// <summary>
        /// Runs before the class is first used, so the catalogue already maps each of the three
        /// option contracts to TestOptions when the filter initializes.
        /// </summary>
        static DebuggerCallStackTests()
        {
            foreach ( var contract in new[] { typeof(IDebuggerOptions), typeof(IAdvancedOptions), typeof(ISolutionOptions) } )
            {
                // In place of the catalogue's options, which need the IDE's registry and solution.
                OwnServiceRepository.RunTimeInstance.Catalogue[contract] = new List<Type> { typeof(TestOptions) };
            }
        }

        // The woven module, as the weaver writes it: each of the two methods names the other's metadata token.
        private static (string Path, int Deposit, int DepositOriginal) CompileWovenModule()
        {
            // Fills the two placeholders, compiles against the core library and the runtime
            // library that defines the attributes, and returns the image bytes; a failed emit
            // fails the test.
            Func<int, int, byte[]> compile = ( target, source ) =>
            {
                var compilation = CSharpCompilation.Create(
                    "Bank", new[] { CSharpSyntaxTree.ParseText( Code.Replace( "{0}", target.ToString() ).Replace( "{1}", source.ToString() ) ) },
                    new[] { MetadataReference.CreateFromFile( typeof(object).Assembly.Location ),
                            MetadataReference.CreateFromFile( typeof(DebuggerSourceMethodAttribute).Assembly.Location ) },
                    new CSharpCompilationOptions( OutputKind.DynamicallyLinkedLibrary ) );
                using ( var stream = new MemoryStream() )
                {
                    Assert.True( compilation.Emit( stream ).Success );
                    return stream.ToArray();
                }
            };

            // The first build, with zero tokens, is only used to read each method's token by
            // reflection. The second build changes nothing but the attribute arguments, so both
            // methods keep those tokens.
            var type = Assembly.Load( compile( 0, 0 ) ).GetType( "Bank.Account" );
            var deposit = type.GetMethod( "Deposit" ).MetadataToken;
            var depositOriginal = type.GetMethod( "DepositOriginal", BindingFlags.NonPublic | BindingFlags.Instance ).MetadataToken;

            var path = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString( "N" ) + ".dll" );
            // The saved image holds the real cross-references: Deposit names DepositOriginal as
            // its target, and DepositOriginal names Deposit as its source.
            File.WriteAllBytes( path, compile( depositOriginal, deposit ) );
            return (path, deposit, depositOriginal);
        }

        [Fact]
        public async Task TheWovenFrameIsInterceptedAndTheMovedBodyTakesTheSourceName()
        {
            var (path, deposit, depositOriginal) = CompileWovenModule();

            // The stopped thread, as the engine reports it: the moved body on top, called by the woven method.
            var process = new DkmProcess( new DkmEngineSettings( false ) );
            var runtime = new DkmClrRuntimeInstance( process );
            var module = new DkmClrModuleInstance( runtime, new DkmClrAppDomain(), path, Guid.NewGuid() );
            runtime.Modules.Add( module );
            var thread = new DkmThread( process, 1 );
            // Each frame points at offset 0 of a method, given by its token with version 0, and
            // carries its own frame base and the description the engine would show.
            DkmStackWalkFrame Frame( int token, ulong frameBase, string description )
                => new DkmStackWalkFrame( thread, DkmClrInstructionAddress.Create( runtime, module, new DkmClrMethodId( token, 0 ), 0, 0, null ),
                                          frameBase, description );
            var top = Frame( depositOriginal, 0x1000, "Bank.dll!Bank.Account.DepositOriginal() Line 12" );
            var caller = Frame( deposit, 0x1040, "Bank.dll!Bank.Account.Deposit() Line 9" );
            thread.Frames.AddRange( new[] { top, caller } );

            var filter = new CallStackFilterDebuggerService();
            // The filter reads its options while initializing, so that is awaited before any frame
            // is filtered.
            await filter.WhenInitializedAsync();

            DkmComponentManager.CurrentComponentId = DebuggerExtension.IdeExtensionComponentId;
            var context = new DkmStackContext( thread, DkmInspectionSession.Create( process, null ),
                                               new DkmFrameFormatOptions( DkmVariableInfoFlags.None, DkmFrameNameFormatOptions.None, DkmEvaluationFlags.None, 100, 10 ) );

            var renamed = Assert.IsType<DkmStackFrame>( Assert.Single( ( (IDkmCallStackFilter) filter ).FilterNextFrame( context, top ) ) );
            Assert.Equal( "Bank.dll!Bank.Account.Deposit() Line 12", renamed.FrameName );

            // The woven caller yields two frames: its own description prefixed with [Intercepted]
            // and marked as non-user code, then a hidden frame.
            var intercepted = ( (IDkmCallStackFilter) filter ).FilterNextFrame( context, caller );
            Assert.Equal( 2, intercepted.Length );
            Assert.Equal( "[Intercepted] Bank.dll!Bank.Account.Deposit() Line 9", intercepted[0].Description );
            Assert.Equal( DkmStackWalkFrameFlags.NonuserCode, intercepted[0].Flags );
            Assert.Equal( DkmStackWalkFrameFlags.Hidden, intercepted[1].Flags );

            filter.Dispose();
            File.Delete( path );
        }
    }
}
