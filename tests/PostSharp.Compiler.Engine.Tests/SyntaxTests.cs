/*
 * Compiles small programs at test time (C# with mcs, IL with ilasm), loads each assembly into a
 * Domain, asks a SyntaxService for the syntax-level body of one method, and checks the shape of
 * the tree found there. A Collector walks a body and keeps every element it meets in visit order,
 * and the assertions then pick elements out of that flat list by type. The first fact reads three
 * methods of one C# program that it also runs, to check the program's output. The other facts
 * share WithBlockProgram, which assembles the IL program once per fact and hands the fact a reader
 * from method name to collected elements. Run starts the external tools and returns their exit
 * code with stdout and stderr joined.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Syntax;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // The syntax layer: a method of a program compiled at test time is read by the syntax service into the expression
    // tree (the evaluation stack resolved into expressions, the blocks, the exception handler and its variable), and the
    // tree says what the program does when it runs.
    public class SyntaxTests
    {
        /// <summary>
        /// Main prints Compute(4), Same(null, null) and Filtered(1). In Compute the loop adds
        /// 0+1+2+3 = 6, which is above 5, so "big" is thrown, caught and printed, and total becomes
        /// -6. Same prints True, and Filtered throws "a", which its filter accepts, so it returns
        /// 1. This gives the output expected at the first fact.
        /// </summary>
        private const string program = @"
using System;

class Program
{
    static int Compute( int n )
    {
        int total = 0;
        for ( int i = 0; i < n; i++ )
            total += i;

        try
        {
            if ( total > 5 )
                throw new InvalidOperationException( ""big"" );
        }
        catch ( InvalidOperationException e )
        {
            Console.WriteLine( e.Message );
            total = -total;
        }

        return total;
    }

    static bool Same( Program p, Program q ) { if ( p == q ) return true; return false; }

    static int Filtered( int x )
    {
        try { if ( x > 0 ) throw new Exception( ""a"" ); return 0; }
        catch ( Exception e ) when ( e.Message == ""a"" ) { return 1; }
    }

    static void Main() { Console.WriteLine( Compute( 4 ) ); Console.WriteLine( Same( null, null ) ); Console.WriteLine( Filtered( 1 ) ); }
}
";

        /// <summary>
        /// xUnit builds a new instance for every fact, so the guard makes only the first instance
        /// initialize the manager, and later ones reuse it.
        /// </summary>
        public SyntaxTests()
        {
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
        }

        /// <summary>
        /// Records each element it visits, parents before the children the base visitor goes on to.
        /// </summary>
        private sealed class Collector : MethodBodyVisitor
        {
            public readonly List<IMethodBodyElement> Elements = new List<IMethodBodyElement>();

            public override object VisitSyntaxElement( IMethodBodyElement element )
            {
                // A null is left out of the list, but it is still handed to the base.
                if ( element != null )
                    this.Elements.Add( element );

                // The base call carries the walk into the element's children. Without it, only the
                // elements visited directly would be collected.
                return base.VisitSyntaxElement( element );
            }
        }

        [Fact]
        public void MethodBodyIsReadIntoTheExpressionTree()
        {
            // A new GUID in "N" form (32 hex digits) gives each run a folder of its own, so runs
            // in parallel cannot share files.
            string directory = Path.Combine( Path.GetTempPath(), "engine-syntax-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( directory );

            try
            {
                string source = Path.Combine( directory, "Program.cs" );
                string assembly = Path.Combine( directory, "Program.exe" );
                File.WriteAllText( source, program );
                // -debug- builds without debug symbols. A compile error fails here, before any
                // reading.
                Assert.Equal( 0, Run( "mcs", "-debug- -out:\"" + assembly + "\" \"" + source + "\"" ).ExitCode );
                // Carriage returns are removed so the expected text matches whatever line ending
                // the runtime writes.
                Assert.Equal( "big\n-6\nTrue\n1\n", Run( "mono", "\"" + assembly + "\"" ).Output.Replace( "\r", "" ) );

                using Domain domain = new Domain();
                // The using declaration disposes the domain when the try block ends, before the
                // folder is deleted in finally.
                ModuleDeclaration module = domain.LoadAssembly( assembly ).ManifestModule;
                MethodDefDeclaration compute = ( (TypeDefDeclaration) module.FindType( "Program" ) ).Methods.GetOneByName( "Compute" );

                SyntaxService service = new SyntaxService( module );
                SyntaxMethodBody body = service.GetMethodBody( compute, MethodBodyAbstractionLevel.Syntax );
                // Asking again for the same method and level must return the very same body
                // object, so the service hands back what it built the first time.
                Assert.Same( body, service.GetMethodBody( compute, MethodBodyAbstractionLevel.Syntax ) );

                Collector collector = new Collector();
                // Every later Single over these elements needs exactly one match in Compute's
                // whole tree. For example, Compute has just one WriteLine call, because Main's
                // calls are not read.
                collector.VisitMethodBody( body );
                // The formatted tree serves only as the failure message at the count check below.
                string text = Format( body );

                // A branch on references that are not equal (bne.un, whose operands are read as unsigned) is read too.
                MethodDefDeclaration same = ( (TypeDefDeclaration) module.FindType( "Program" ) ).Methods.GetOneByName( "Same" );
                Assert.NotNull( service.GetMethodBody( same, MethodBodyAbstractionLevel.Syntax ) );

                // The throw of the try block: a new exception built with the constant message.
                INewObjectExpression newObject = collector.Elements.OfType<INewObjectExpression>().Single();
                Assert.Equal( typeof(InvalidOperationException), newObject.Constructor.DeclaringType );
                // The constructor takes one argument, and it must be a constant, not a local
                // holding the string.
                Assert.Equal( "big", ( (IConstantExpression) newObject.Arguments.Single() ).Value );

                // The catch handler: its type, and the call that prints the message of the caught exception (stored from
                // the handler's variable into the local 'e').
                IExceptionHandler handler = collector.Elements.OfType<IBlockExpression>().Select( b => b.ExceptionHandlers.First?.Value )
                                                     .Single( h => h != null );
                Assert.Equal( ExceptionHandlerKind.Catch, handler.ExceptionHandlerKind );
                Assert.Equal( typeof(InvalidOperationException), handler.ExceptionType );

                // Walks from the printed value down to the local it is read from, and then to that
                // local's only store.
                IMethodCallExpression writeLine = collector.Elements.OfType<IMethodCallExpression>().Single( c => c.Method.Name == "WriteLine" );
                IMethodCallExpression getMessage = (IMethodCallExpression) writeLine.Arguments.Single();
                Assert.Equal( "get_Message", getMessage.Method.Name );
                IBinaryExpression storeException = (IBinaryExpression) ( (ILocalVariableExpression) getMessage.Instance ).GetPossibleAssignments().Single();
                Assert.Same( handler.HandlerLocalVariable, ( (ILocalVariableExpression) storeException.Right ).LocalVariable );

                // Each expression hangs from the element that holds it, up to a statement of a sequence.
                IMethodBodyElement parent = getMessage.ParentElement;
                Assert.Same( writeLine, parent );
                Assert.Equal( MethodBodyElementKind.Statement, parent.ParentElement.MethodBodyElementKind );
                // Two levels up from the call is the sequence that holds the statement.
                Assert.IsAssignableFrom<ISequenceExpression>( parent.ParentElement.ParentElement );

                // The value returned: the variable 'total', given by its initialization, the loop's additions and the
                // negation in the handler.
                IUnaryExpression @return = collector.Elements.OfType<IUnaryExpression>().Single( u => u.MethodBodyElementKind == MethodBodyElementKind.Return );
                ILocalVariableExpression returned = (ILocalVariableExpression) @return.Value;
                IList<IExpression> assignments = returned.GetPossibleAssignments();
                // The lower bound allows more stores than the three named above. If it fails, the
                // formatted tree is shown.
                Assert.True( assignments.Count >= 3, text );
                // Value is an object, so Equals compares the boxed int with 0 instead of comparing
                // references.
                Assert.Contains( assignments, a => ( (IBinaryExpression) a ).Right is IConstantExpression constant && Equals( constant.Value, 0 ) );
                Assert.Contains( assignments, a => ( (IBinaryExpression) a ).Right.MethodBodyElementKind == MethodBodyElementKind.Negate );

                // A filtered handler: the filter block and the handler block each start with the exception in a
                // variable of their own.
                MethodDefDeclaration filtered = ( (TypeDefDeclaration) module.FindType( "Program" ) ).Methods.GetOneByName( "Filtered" );
                // A fresh collector keeps Compute's elements out of the Single queries on
                // Filtered.
                Collector filteredCollector = new Collector();
                filteredCollector.VisitMethodBody( service.GetMethodBody( filtered, MethodBodyAbstractionLevel.Syntax ) );
                IExceptionHandler filter = filteredCollector.Elements.OfType<IBlockExpression>().Select( b => b.ExceptionHandlers.First?.Value )
                                                            .Single( h => h != null );
                Assert.Equal( ExceptionHandlerKind.Filter, filter.FilterBlock.ExceptionHandlerKind );
                Assert.NotNull( filter.FilterLocalVariable );
                // The filter and the handler must not share one variable for the exception.
                Assert.NotSame( filter.HandlerLocalVariable, filter.FilterLocalVariable );
                Collector filterBlock = new Collector();
                // Visiting only the filter block proves that the filter's own variable is read
                // inside it.
                filterBlock.VisitSyntaxElement( filter.FilterBlock );
                Assert.Contains( filterBlock.Elements.OfType<ILocalVariableExpression>(), v => v.LocalVariable == filter.FilterLocalVariable );
            }
            finally
            {
                // The delete is recursive and runs even when an assertion throws.
                Directory.Delete( directory, true );
            }
        }

        /// <summary>
        /// Store pushes a, then stores 5 into a, pushes a again and adds, giving old a + 5. Discard
        /// reads f from the result of Make and drops it. Token loads the token of its own type
        /// parameter.
        /// </summary>
        private const string blockProgram = @"
.assembly extern mscorlib {}
.assembly Blocks {}
.class public Program extends [mscorlib]System.Object
{
    .field public int32 f
    .method public specialname rtspecialname instance void .ctor() { ldarg.0 call instance void [mscorlib]System.Object::.ctor() ret }
    .method public static class Program Make() { newobj instance void Program::.ctor() ret }
    .method public static void Fill( native int buffer, int32 size ) { ldarg.0 ldc.i4.0 ldarg.1 initblk ret }
    .method public static void Copy( native int target, native int source, int32 size ) { ldarg.0 ldarg.1 ldarg.2 cpblk ret }
    .method public static void Discard() { call class Program Program::Make() ldfld int32 Program::f pop ret }
    .method public static int32 Small() { ldc.i4.s -5 ret }
    .method public static int32 Store( int32 a ) { ldarg.0 ldc.i4.5 starg.s 0 ldarg.0 add ret }
    .method public static valuetype [mscorlib]System.RuntimeTypeHandle Token<T>() { ldtoken !!0 ret }
}
";

        /// <summary>
        /// The reader passed to test loads a method by name, visits its syntax body with a new
        /// Collector and returns the elements. It is valid only during the callback, because the
        /// domain is disposed when the try block ends.
        /// </summary>
        private static void WithBlockProgram( Action<Func<string, List<IMethodBodyElement>>> test )
        {
            string directory = Path.Combine( Path.GetTempPath(), "engine-syntax-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( directory );

            try
            {
                string source = Path.Combine( directory, "Blocks.il" );
                string assembly = Path.Combine( directory, "Blocks.dll" );
                File.WriteAllText( source, blockProgram );
                var assembled = Run( "ilasm", "/dll /output:\"" + assembly + "\" \"" + source + "\"" );
                // The assembler's output is the failure message, so a bad IL text shows why it was
                // rejected.
                Assert.True( assembled.ExitCode == 0, assembled.Output );

                using Domain domain = new Domain();
                ModuleDeclaration module = domain.LoadAssembly( assembly ).ManifestModule;
                SyntaxService service = new SyntaxService( module );
                test( name =>
                {
                    MethodDefDeclaration method = ( (TypeDefDeclaration) module.FindType( "Program" ) ).Methods.GetOneByName( name );
                    Collector collector = new Collector();
                    collector.VisitMethodBody( service.GetMethodBody( method, MethodBodyAbstractionLevel.Syntax ) );
                    return collector.Elements;
                } );
            }
            finally
            {
                Directory.Delete( directory, true );
            }
        }

        [Fact]
        public void BlockInstructionsTakeTheirOperandsInStackOrder()
        {
            WithBlockProgram( read =>
            {
                // initblk pops the size, the fill value and the address; cpblk the size, the source and the target.
                InitBufferExpression fill = read( "Fill" ).OfType<InitBufferExpression>().Single();
                Assert.Equal( "buffer", ( (ParameterExpression) fill.Buffer ).Parameter.Name );
                Assert.Equal( "size", ( (ParameterExpression) fill.Length ).Parameter.Name );

                CopyBufferExpression copy = read( "Copy" ).OfType<CopyBufferExpression>().Single();
                Assert.Equal( "target", ( (ParameterExpression) copy.Destination ).Parameter.Name );
                Assert.Equal( "source", ( (ParameterExpression) copy.Source ).Parameter.Name );
                Assert.Equal( "size", ( (ParameterExpression) copy.Length ).Parameter.Name );
            } );
        }

        [Fact]
        public void DiscardedFieldReadKeepsTheCallOfItsInstance()
        {
            // Make().f read and dropped: the read may throw and the call has effects, so both stay in the tree.
            WithBlockProgram( read =>
                Assert.Contains( read( "Discard" ).OfType<MethodCallExpression>(), c => c.Method.Name == "Make" ) );
        }

        [Fact]
        public void ShortConstantKeepsItsSign()
        {
            // The operand of ldc.i4.s is a signed byte.
            WithBlockProgram( read => Assert.Equal( -5, read( "Small" ).OfType<IConstantExpression>().Single().Value ) );
        }

        [Fact]
        public void ParameterReadBeforeAStoreIsNotMovedAfterIt()
        {
            // a + (a = 5): the left operand is the value of a before the store, not a read of a after it.
            WithBlockProgram( read => Assert.IsNotType<ParameterExpression>(
                read( "Store" ).OfType<IBinaryExpression>().Single( b => b.MethodBodyElementKind == MethodBodyElementKind.Add ).Left ) );
        }

        [Fact]
        public void ATokenOfAGenericParameterIsResolvedInTheContextOfItsMethod()
        {
            // ldtoken !!0 in Token<T>: the reflection object of the token is the method's own T.
            WithBlockProgram( read => Assert.Equal( "T",
                ( (Type) ( (IMetadataExpression) read( "Token" ).OfType<MetadataExpression>().Single() ).Declaration ).Name ) );
        }

        private static string Format( IMethodBody body )
        {
            StringWriter writer = new StringWriter();
            // The formatter writes the tree through an indenting writer into the StringWriter,
            // whose text is returned.
            new MethodBodyFormatter( new IndentedTextWriter( writer ) ).VisitMethodBody( body );
            return writer.ToString();
        }

        internal static (int ExitCode, string Output) Run( string fileName, string arguments )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( fileName, arguments )
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };

            using Process process = Process.Start( startInfo );
            // Stdout is read to its end first and stderr after it, so the output holds all of
            // stdout before any of stderr, not the two interleaved.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            // Both streams are at their end here. Waiting for the exit makes ExitCode readable.
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }
}
