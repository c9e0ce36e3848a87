/*
 * Each test compiles a small C# program with mcs in a fresh temporary directory. It loads the
 * program into a PostSharp Project whose Input and Output properties name the compiled and the
 * written executable, and adds a TransformTask that hands the project to the test's lambda in the
 * transform phase. It then executes the project and runs the written executable under Mono. The
 * lambdas weave small advices, each appending IL to the block the weaver gives it, or restructure
 * a constructor directly; the assertions read the exit code and the console output, whose order
 * shows where each piece of woven code ran.
 */
using System;
using System.Diagnostics;
using System.IO;
using PostSharp.Platform;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // The code weaver on a program compiled at test time: advices woven at the entry, at the successful exit (two
    // returns), in place of a call of one method, into the constructors of a type (the static one created), and into the
    // accessors of an encapsulated field (whose reads and writes go through them) and of a getter-only property given a
    // setter; the program is written back by the project's compile task and run under Mono.
    public class WeaverTests
    {
        /// <summary>
        /// Shaped for the join points used below: Sign has two returns and calls Twice, Program has
        /// a static field with an initializer, and Point has a getter-only auto-property set in its
        /// constructor and a base class that prints. Unwoven it prints shape, ctor, body 8 and
        /// result -1 1 2 6 3.
        /// </summary>
        private const string program = @"
using System;
class Shape { public Shape() { Console.WriteLine( ""shape"" ); } }
class Point : Shape { public int X { get; } public Point() { X = 3; Console.WriteLine( ""ctor"" ); } }
static class Program
{
    static int Twice( int x ) { return x * 2; }
    static int Thrice( int x ) { return x * 3; }
    static int count = 5;
    static int Sign( int x )
    {
        if ( x < 0 ) return -1;
        Console.WriteLine( ""body "" + Twice( x ) );
        return 1;
    }
    static void Main()
    {
        Point point = new Point();
        count++;
        Console.WriteLine( ""result "" + Sign( -5 ) + "" "" + Sign( 4 ) + "" "" + Twice( 1 ) + "" "" + count + "" "" + point.X );
    }
}
";

        public WeaverTests()
        {
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();

            // Platform services are registered only when absent, since the locator is shared
            // across test instances and each instance runs this constructor.
            if ( !SystemServiceLocator.TryGetService( out IRegistryService _ ) )
                PostSharp.Platform.NetFramework.NetFrameworkDefaultSystemServices.Initialize();

            if ( !SystemServiceLocator.TryGetService( out IStrongNameService _ ) )
                SystemServiceLocator.SetService<IStrongNameService>( new ManagedStrongNameService(), true );
        }

        /// <summary>
        /// Emits into a new sequence of the block an optional string, made of its text and the
        /// join-point kind, followed by a call of its method. Without text nothing is pushed, so
        /// the call consumes what the join point leaves on the stack; for InsteadOfCall that is the
        /// original argument, which is how Thrice receives Sign's x.
        /// </summary>
        private sealed class CallAdvice : IAdvice
        {
            private readonly IMethod method;
            private readonly string text;

            public CallAdvice( IMethod method, string text )
            {
                this.method = method;
                this.text = text;
            }

            public int Priority => 0;

            public bool RequiresWeave( WeavingContext context ) => true;

            public void Weave( WeavingContext context, InstructionBlock block )
            {
                InstructionWriter writer = context.InstructionWriter;
                writer.AttachInstructionSequence( block.AddInstructionSequence() );
                if ( this.text != null )
                    writer.EmitInstructionString( OpCodeNumber.Ldstr, this.text + " " + context.JoinPoint.JoinPointKind );
                writer.EmitInstructionMethod( OpCodeNumber.Call, this.method );
                // Detaching after each emission leaves the shared writer free for the next advice.
                writer.DetachInstructionSequence();
            }
        }

        // Transforms the module in the transform phase, between the loading of the module and the compile task.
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
            // Both streams are redirected and each is read to its end, standard output first, so
            // the result holds all of standard output followed by all of standard error.
            ProcessStartInfo startInfo = new ProcessStartInfo( fileName, arguments ) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using Process process = Process.Start( startInfo );
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Carriage returns are dropped so the expected strings can use bare newlines.
            return (process.ExitCode, output.Replace( "\r", "" ));
        }

        // Compiles the program, transforms it and runs the written program.
        private static (int ExitCode, string Output) TransformAndRun( Action<Project> transform )
        {
            // A GUID in the N format makes the directory unique per call; the finally deletes it
            // with its contents even when an assertion fails.
            string directory = Path.Combine( Path.GetTempPath(), "engine-weaver-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( directory );

            try
            {
                string source = Path.Combine( directory, "Program.cs" );
                string input = Path.Combine( directory, "Program.exe" );
                string output = Path.Combine( directory, "out", "Program.exe" );
                File.WriteAllText( source, program );
                var compiler = Run( "mcs", "-debug- -out:\"" + input + "\" \"" + source + "\"" );
                // On a compile error the compiler's output becomes the assertion message.
                Assert.True( compiler.ExitCode == 0, compiler.Output );

                ProjectInvocationParameters parameters = new ProjectInvocationParameters( new[] { "default" } );
                parameters.Properties["Input"] = input;
                parameters.Properties["Output"] = output;

                using ( Project project = new Project( parameters ) )
                {
                    Assert.True( project.Load() );
                    // Added after Load and before Execute, so the transform runs during execution
                    // on the already loaded module.
                    project.AddTask( new TransformTask( transform ), TaskPhase.Transform );
                    Assert.True( project.Execute() );
                }

                return Run( "mono", "\"" + output + "\"" );
            }
            finally
            {
                Directory.Delete( directory, true );
            }
        }

        private static IMethod WriteLine( ModuleDeclaration module ) => module.FindMethod( typeof(Console).GetMethod( "WriteLine", new[] { typeof(string) } ) );

        [Fact]
        public void AdvicesRunAtTheirJoinPoints()
        {
            var result = TransformAndRun( project =>
            {
                ModuleDeclaration module = project.Module;
                TypeDefDeclaration programType = (TypeDefDeclaration) module.FindType( "Program" );
                MethodDefDeclaration sign = programType.Methods.GetOneByName( "Sign" );
                IMethod writeLine = WriteLine( module );

                using Weaver weaver = new Weaver( project );
                // Sign's entry and its successful exit are advised; although Sign has two returns,
                // the expected output shows one AfterMethodBodySuccess line per call.
                weaver.AddMethodLevelAdvice( new CallAdvice( writeLine, "advice" ), new[] { sign },
                                             JoinPointKinds.BeforeMethodBody | JoinPointKinds.AfterMethodBodySuccess, null );
                // Replaces Sign's call of Twice with a call of Thrice; Main's own call of Twice is
                // untouched, which is why result shows 2 while Sign prints body 12 (4 * 3).
                weaver.AddMethodLevelAdvice( new CallAdvice( programType.Methods.GetOneByName( "Thrice" ), null ), new[] { sign },
                                             JoinPointKinds.InsteadOfCall, new[] { programType.Methods.GetOneByName( "Twice" ) } );
                // Once encapsulated, count's reads and writes go through the generated accessors,
                // which the next two advices mark with get and set.
                FieldEncapsulation count = weaver.EncapsulateField( programType.Fields.GetByName( "count" ), true );
                weaver.AddMethodLevelAdvice( new CallAdvice( writeLine, "get" ), new[] { count.GetMethod }, JoinPointKinds.BeforeMethodBody, null );
                weaver.AddMethodLevelAdvice( new CallAdvice( writeLine, "set" ), new[] { count.SetMethod }, JoinPointKinds.BeforeMethodBody, null );
                PropertyDeclaration x = ( (TypeDefDeclaration) module.FindType( "Point" ) ).Properties.GetOneByName( "X" );
                // X has no setter in the source; after this call it has one, and the x line just
                // before ctor shows that the constructor's X = 3 now runs through it.
                weaver.FixUpProperty( x );
                weaver.AddMethodLevelAdvice( new CallAdvice( writeLine, "x" ), new[] { x.Setter }, JoinPointKinds.BeforeMethodBody, null );
                // Point declares no static constructor, yet its BeforeStaticConstructor line
                // appears in the output.
                weaver.AddTypeLevelAdvice( new CallAdvice( writeLine, "point" ),
                                           JoinPointKinds.BeforeStaticConstructor | JoinPointKinds.BeforeInstanceConstructor |
                                           JoinPointKinds.AfterInstanceInitialization, new[] { (TypeDefDeclaration) module.FindType( "Point" ) } );
                weaver.Weave();
            } );

            // Traced: Program's static initializer writes count first (set). new Point then prints
            // the static-constructor line, and the instance-constructor line before the base call
            // prints shape. AfterInstanceInitialization follows, then the x setter and ctor.
            // count++ reads and writes (get, set). Sign(-5) returns -1 between its two advice
            // lines, and Sign(4) prints body 12 between them. The last get reads count, now 6.
            Assert.Equal( (0, "set BeforeMethodBody\npoint BeforeStaticConstructor\npoint BeforeInstanceConstructor\nshape\n" +
                              "point AfterInstanceInitialization\nx BeforeMethodBody\nctor\nget BeforeMethodBody\nset BeforeMethodBody\n" +
                              "advice BeforeMethodBody\nadvice AfterMethodBodySuccess\nadvice BeforeMethodBody\nbody 12\n" +
                              "advice AfterMethodBodySuccess\nget BeforeMethodBody\nresult -1 1 2 6 3\n"), result );
        }

        // A constructor's body restructured: the entry block follows the base constructor call, the principal block is
        // wrapped in a finally, the leave block takes the returns.
        [Fact]
        public void ConstructorEntryFollowsTheBaseConstructorCall()
        {
            // Captured by the lambda; it stays Default if the lambda fails before reading the
            // result.
            ConstructorType type = ConstructorType.Default;

            var result = TransformAndRun( project =>
            {
                MethodDefDeclaration constructor = ( (TypeDefDeclaration) project.Module.FindType( "Point" ) ).Methods.GetOneByName( ".ctor" );
                IMethod writeLine = WriteLine( project.Module );

                using InstructionWriter writer = InstructionWriter.GetInstance();
                // The cast exposes ConstructorType, which the test expects to be CallBase because
                // Point's constructor calls Shape's.
                var restructured = (IConstructorBodyRestructureResult) constructor.CreateMethodBodyRestructurer(
                    MethodBodyRestructureOptions.ChangeReturnInstructions | MethodBodyRestructureOptions.UseLeave |
                    MethodBodyRestructureOptions.CreateEntryBlock | MethodBodyRestructureOptions.CreateLeaveBlock ).Restructure( writer );
                Assert.True( restructured.Success );
                type = restructured.ConstructorType;

                writer.AttachInstructionSequence( restructured.EntryBlock.AddInstructionSequence() );
                writer.EmitInstructionString( OpCodeNumber.Ldstr, "entry" );
                writer.EmitInstructionMethod( OpCodeNumber.Call, writeLine );
                writer.DetachInstructionSequence();

                // A new block becomes the finally handler of the principal block; its endfinally
                // is emitted by hand below.
                InstructionBlock finallyBlock = constructor.MethodBody.CreateInstructionBlock();
                restructured.PrincipalBlock.AddExceptionHandlerFinally( finallyBlock );
                writer.AttachInstructionSequence( finallyBlock.AddInstructionSequence() );
                writer.EmitInstructionString( OpCodeNumber.Ldstr, "finally" );
                writer.EmitInstructionMethod( OpCodeNumber.Call, writeLine );
                writer.EmitInstruction( OpCodeNumber.Endfinally );
                writer.DetachInstructionSequence();
            } );

            Assert.Equal( ConstructorType.CallBase, type );
            Assert.Equal( 0, result.ExitCode );
            // Traced: shape comes from Shape's constructor before the entry code, ctor from the
            // principal block, and finally once that block completes; StartsWith leaves the rest
            // of Main's output unchecked.
            Assert.StartsWith( "shape\nentry\nctor\nfinally\n", result.Output );
        }

        // An advice requiring the stack status of a call site: it is given the types on the stack before the call
        // ("body " then x, in Sign's call of Twice).
        private sealed class StackStatusAdvice : IAdviceRequiringStackStatus
        {
            /// <summary>
            /// Filled while weaving inside the transform and read after the program has run.
            /// </summary>
            public ITypeSignature[] Stack;

            public int Priority => 0;

            /// <summary>
            /// Returning true for every method asks the weaver for the stack types that the context
            /// exposes at the call site.
            /// </summary>
            public bool RequiresStackStatus( MethodDefDeclaration method ) => true;

            public bool RequiresWeave( WeavingContext context )
            {
                // Index 0 is the top of the stack: at Sign's call of Twice, x (Int32) lies above
                // the string "body " pushed before it.
                this.Stack = new[] { context.StackTypeStatus.GetAt( 0 ), context.StackTypeStatus.GetAt( 1 ) };
                // Declines to weave at the call site; the advice is used only to observe the
                // stack.
                return false;
            }

            public void Weave( WeavingContext context, InstructionBlock block )
            {
            }
        }

        [Fact]
        public void CallSiteAdviceGetsTheStackTypes()
        {
            StackStatusAdvice advice = new StackStatusAdvice();

            var result = TransformAndRun( project =>
            {
                TypeDefDeclaration programType = (TypeDefDeclaration) project.Module.FindType( "Program" );

                using Weaver weaver = new Weaver( project );
                weaver.AddMethodLevelAdvice( advice, new[] { programType.Methods.GetOneByName( "Sign" ) }, JoinPointKinds.InsteadOfCall,
                                             new[] { programType.Methods.GetOneByName( "Twice" ) } );
                weaver.Weave();
            } );

            Assert.Equal( 0, result.ExitCode );
            Assert.True( advice.Stack[0].IsIntrinsic( IntrinsicType.Int32 ) );
            Assert.True( advice.Stack[1].IsIntrinsic( IntrinsicType.String ) );
        }

        // A value converted to object and back by the instruction writer, whose type operands become TypeSpecs of the module
        // before it is written (an intrinsic) or the class a boxed type stands for (an array of objects).
        private sealed class ConvertAdvice : IAdvice
        {
            public int Priority => 0;

            public bool RequiresWeave( WeavingContext context ) => true;

            /// <summary>
            /// Traced: 41 is boxed and unboxed, 1 is added, and the 42 is boxed again for
            /// WriteLine(object), which prints 42. A one-element object array is then created and
            /// printed, giving System.Object[]. Each call consumes what was pushed for it, leaving
            /// the stack as it was.
            /// </summary>
            public void Weave( WeavingContext context, InstructionBlock block )
            {
                ModuleDeclaration module = context.Method.Module;
                ITypeSignature intType = module.Cache.GetIntrinsic( IntrinsicType.Int32 );
                InstructionWriter writer = context.InstructionWriter;
                writer.AttachInstructionSequence( block.AddInstructionSequence() );
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 41 );
                writer.EmitConvertToObject( intType );
                writer.EmitConvertFromObject( intType );
                writer.EmitInstruction( OpCodeNumber.Ldc_I4_1 );
                writer.EmitInstruction( OpCodeNumber.Add );
                writer.EmitConvertToObject( intType );
                writer.EmitInstructionMethod( OpCodeNumber.Call, module.FindMethod( typeof(Console).GetMethod( "WriteLine", new[] { typeof(object) } ) ) );
                writer.EmitInstruction( OpCodeNumber.Ldc_I4_1 );
                writer.EmitInstructionType( OpCodeNumber.Newarr, module.Cache.GetIntrinsicBoxedType( IntrinsicType.Object ) );
                writer.EmitInstructionMethod( OpCodeNumber.Call, module.FindMethod( typeof(Console).GetMethod( "WriteLine", new[] { typeof(object) } ) ) );
                writer.DetachInstructionSequence();
            }
        }

        [Fact]
        public void ValueConvertedToObjectAndBackRuns()
        {
            var result = TransformAndRun( project =>
            {
                MethodDefDeclaration main = ( (TypeDefDeclaration) project.Module.FindType( "Program" ) ).Methods.GetOneByName( "Main" );

                using Weaver weaver = new Weaver( project );
                // Advised at Main's entry, so both lines print before Point's constructor prints
                // shape.
                weaver.AddMethodLevelAdvice( new ConvertAdvice(), new[] { main }, JoinPointKinds.BeforeMethodBody, null );
                weaver.Weave();
            } );

            Assert.Equal( 0, result.ExitCode );
            Assert.StartsWith( "42\nSystem.Object[]\nshape\n", result.Output );
        }
    }
}
