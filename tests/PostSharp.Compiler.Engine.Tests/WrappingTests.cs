/*
 * Uses the same compile, transform and run harness as WeaverTests, except that
 * CompileTransformAndRun also requires a zero exit code and returns only the output. One test
 * restructures Parse so its returns reach a leave block, wraps its principal block with a catch of
 * Exception and a finally through WeavingHelper, and fills both handlers by hand. The other gets
 * the state-machine info of the async Next from the compiler adapter and restructures its
 * MoveNext. It places the principal block between a sequence that prints step and one that prints
 * the flow variable and, when exposed, the awaited method.
 */
using System;
using System.Diagnostics;
using System.IO;
using PostSharp.Platform;
using PostSharp.Reflection;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // Method bodies restructured as the weaving pipeline does before the method-body wrappers weave into them, in programs
    // compiled at test time, written back and run under Mono: a body wrapped in the exception handlers of the wrappers
    // (a catch that gives a return value, a finally); the MoveNext of an async method, where code put before and after
    // its principal block runs at each step and the flow variable tells a suspension (0) from the completion (1), with an
    // advice awaiter branch (left unused) the compiler's AwaitUnsafeOnCompleted call made after the advices and the
    // awaited method exposed.
    public class WrappingTests
    {
        /// <summary>
        /// Next awaits a 20 ms delay that the expected output takes to be still pending, so
        /// MoveNext runs once up to the await and once after it resumes; the result is 2 + 1 = 3.
        /// </summary>
        private const string asyncProgram = @"
using System;
using System.Threading.Tasks;
static class Program
{
    static async Task<int> Next( int x )
    {
        Console.WriteLine( ""start"" );
        await Task.Delay( 20 );
        Console.WriteLine( ""resumed"" );
        return x + 1;
    }
    static void Main() { Console.WriteLine( ""result "" + Next( 2 ).Result ); }
}
";

        /// <summary>
        /// Parse("4") returns 4, while Parse("x") makes int.Parse throw a FormatException, which
        /// the woven catch turns into -1.
        /// </summary>
        private const string parseProgram = @"
using System;
static class Program
{
    static int Parse( string s )
    {
        Console.WriteLine( ""body "" + s );
        return int.Parse( s );
    }
    static void Main() { Console.WriteLine( ""r "" + Parse( ""4"" ) ); Console.WriteLine( ""r "" + Parse( ""x"" ) ); }
}
";

        public WrappingTests()
        {
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();

            if ( !SystemServiceLocator.TryGetService( out IRegistryService _ ) )
                PostSharp.Platform.NetFramework.NetFrameworkDefaultSystemServices.Initialize();

            if ( !SystemServiceLocator.TryGetService( out IStrongNameService _ ) )
                SystemServiceLocator.SetService<IStrongNameService>( new ManagedStrongNameService(), true );
        }

        private sealed class TransformTask : Task
        {
            private readonly Action<Project> transform;

            public TransformTask( Action<Project> transform ) => this.transform = transform;

            public override bool Execute()
            {
                this.transform( this.Project );
                return true;
            }
        }

        private static (int ExitCode, string Output) Run( string fileName, string arguments )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( fileName, arguments ) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using Process process = Process.Start( startInfo );
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output.Replace( "\r", "" ));
        }

        private static string CompileTransformAndRun( string program, Action<Project> transform )
        {
            // Each call works in its own directory, named with a GUID and removed with all its
            // contents in the finally.
            string directory = Path.Combine( Path.GetTempPath(), "engine-wrapping-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( directory );

            try
            {
                string source = Path.Combine( directory, "Program.cs" );
                string input = Path.Combine( directory, "Program.exe" );
                string output = Path.Combine( directory, "out", "Program.exe" );
                File.WriteAllText( source, program );
                var compiler = Run( "mcs", "-debug- -out:\"" + input + "\" \"" + source + "\"" );
                Assert.True( compiler.ExitCode == 0, compiler.Output );

                ProjectInvocationParameters parameters = new ProjectInvocationParameters( new[] { "default" } );
                parameters.Properties["Input"] = input;
                parameters.Properties["Output"] = output;

                using ( Project project = new Project( parameters ) )
                {
                    Assert.True( project.Load() );
                    project.AddTask( new TransformTask( transform ), TaskPhase.Transform );
                    Assert.True( project.Execute() );
                }

                var result = Run( "mono", "\"" + output + "\"" );
                // A non-zero exit code fails the test with the program's output as the message.
                Assert.True( result.ExitCode == 0, result.Output );
                return result.Output;
            }
            finally
            {
                Directory.Delete( directory, true );
            }
        }

        [Fact]
        public void ExceptionHandlersWrapABody()
        {
            string output = CompileTransformAndRun( parseProgram, project =>
            {
                ModuleDeclaration module = project.Module;
                MethodDefDeclaration method = ( (TypeDefDeclaration) module.FindType( "Program" ) ).Methods.GetOneByName( "Parse" );
                IMethod writeLine = module.FindMethod( typeof(Console).GetMethod( "WriteLine", new[] { typeof(string) } ) );

                using InstructionWriter writer = InstructionWriter.GetInstance();
                // No entry block is asked for here; the returns become leaves to the leave block,
                // whose branch target the handlers exit to.
                IMethodBodyRestructureResult restructured = method.CreateMethodBodyRestructurer(
                    MethodBodyRestructureOptions.ChangeReturnInstructions | MethodBodyRestructureOptions.UseLeave |
                    MethodBodyRestructureOptions.CreateLeaveBlock ).Restructure( writer );
                Assert.True( restructured.Success );

                // A single catch type, Exception, so catchBlocks holds one block; the helper also
                // hands back the finally block filled below.
                new WeavingHelper( module ).AddExceptionHandlers( writer, restructured.PrincipalBlock, restructured.ReturnBranchTarget, null,
                                                                  new[] { module.FindType( typeof(Exception) ) }, true,
                                                                  out _, out _, out InstructionBlock[] catchBlocks, out InstructionBlock finallyBlock );

                // The catch gives -1 and falls through to the leave of the helper.
                writer.AttachInstructionSequence( catchBlocks[0].AddInstructionSequence() );
                // The caught exception arrives on the stack and is dropped first.
                writer.EmitInstruction( OpCodeNumber.Pop );
                writer.EmitInstructionString( OpCodeNumber.Ldstr, "caught" );
                writer.EmitInstructionMethod( OpCodeNumber.Call, writeLine );
                writer.EmitInstruction( OpCodeNumber.Ldc_I4_M1 );
                // Storing -1 in the return-value variable makes the leave block return it in place
                // of Parse's own result.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, restructured.ReturnValueVariable );
                writer.DetachInstructionSequence();

                writer.AttachInstructionSequence( finallyBlock.AddInstructionSequence() );
                writer.EmitInstructionString( OpCodeNumber.Ldstr, "exit" );
                writer.EmitInstructionMethod( OpCodeNumber.Call, writeLine );
                writer.DetachInstructionSequence();
            } );

            // Traced: Parse("4") prints body 4, runs the finally (exit) and returns 4; Parse("x")
            // prints body x, throws, prints caught, then exit, and returns -1.
            Assert.Equal( "body 4\nexit\nr 4\nbody x\ncaught\nexit\nr -1\n", output );
        }

        /// <summary>
        /// With the awaited method exposed, the first step prints the method awaited at the
        /// suspension, shown as System.Threading.Tasks.Task Delay(Int32), and the completing step
        /// adds nothing after the prefix.
        /// </summary>
        [Theory]
        [InlineData( false, "step\nstart\nflow 0\nstep\nresumed\nflow 1\nresult 3\n" )]
        [InlineData( true, "step\nstart\nflow 0\nawaited System.Threading.Tasks.Task Delay(Int32)\nstep\nresumed\nflow 1\nawaited \nresult 3\n" )]
        public void StepsOfAnAsyncMethodRunThroughTheRestructuredMoveNext( bool deferAwait, string expected )
        {
            // Both cases run the same program; only the restructuring differs, so the awaited
            // lines are the whole difference between the two expected outputs.
            Assert.Equal( expected, CompileTransformAndRun( asyncProgram, project => Restructure( project, deferAwait ) ) );
        }

        private static void Restructure( Project project, bool deferAwait )
        {
            ModuleDeclaration module = project.Module;
            MethodDefDeclaration method = ( (TypeDefDeclaration) module.FindType( "Program" ) ).Methods.GetOneByName( "Next" );
            StateMachineInfo stateMachineInfo = project.GetService<ICompilerAdapterService>( true ).GetStateMachineInfo( method );
            // Confirms that mcs compiled Next as an async state machine before its MoveNext is
            // restructured.
            Assert.Equal( StateMachineKind.Async, stateMachineInfo.Kind );

            IMethod writeLine = module.FindMethod( typeof(Console).GetMethod( "WriteLine", new[] { typeof(string) } ) );
            IMethod concat = module.FindMethod( typeof(string).GetMethod( "Concat", new[] { typeof(object), typeof(object) } ) );

            using InstructionWriter writer = InstructionWriter.GetInstance();
            // ExposeAwaitedMethod is requested only when deferAwait is set, which is also the only
            // case where AwaitedMethodVariable is read below.
            IAsyncMoveNextBodyRestructureResult result = new AsyncMoveNextBodyRestructurer(
                stateMachineInfo, deferAwait ? 1 : 0, deferAwait ? AsyncMoveNextBodyRestructureOptions.ExposeAwaitedMethod : AsyncMoveNextBodyRestructureOptions.None ).Restructure( writer );
            Assert.True( result.Success );
            Assert.NotNull( result.ReturnValueVariable );

            // The principal block goes back between the two pieces of code, as the pipeline puts it inside the advices.
            result.PrincipalBlock.Detach();

            // AddChildBlock appends, so the three calls fix the order in NextBlock: the step
            // sequence, the detached principal block, then the flow sequence.
            writer.AttachInstructionSequence( result.NextBlock.AddChildBlock().AddInstructionSequence() );
            writer.EmitInstructionString( OpCodeNumber.Ldstr, "step" );
            writer.EmitInstructionMethod( OpCodeNumber.Call, writeLine );
            writer.DetachInstructionSequence();

            result.NextBlock.AddChildBlock( result.PrincipalBlock );

            writer.AttachInstructionSequence( result.NextBlock.AddChildBlock().AddInstructionSequence() );
            writer.EmitInstructionString( OpCodeNumber.Ldstr, "flow " );
            // The flow variable is boxed for String.Concat(object, object); the expected output
            // shows 0 after the first step, which suspends, and 1 after the second, which
            // completes.
            writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, result.StateMachineFlowVariable );
            writer.EmitInstructionType( OpCodeNumber.Box, module.FindType( typeof(int) ) );
            writer.EmitInstructionMethod( OpCodeNumber.Call, concat );
            writer.EmitInstructionMethod( OpCodeNumber.Call, writeLine );
            if ( deferAwait )
            {
                writer.EmitInstructionString( OpCodeNumber.Ldstr, "awaited " );
                // Passed to Concat as an object, so whatever the variable holds is printed through
                // its string form.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, result.AwaitedMethodVariable );
                writer.EmitInstructionMethod( OpCodeNumber.Call, concat );
                writer.EmitInstructionMethod( OpCodeNumber.Call, writeLine );
            }

            writer.DetachInstructionSequence();
        }
    }
}
