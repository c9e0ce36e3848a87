/*
 * Each test follows the same pattern. It makes a fresh temporary directory, builds inputs with mcs
 * through `Run`, and runs a project with Input and Output properties. It then judges the written
 * file by running both versions under Mono or by reading its PE headers and metadata. The
 * `finally` block deletes the directory even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using PostSharp.Platform;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // The round trip: a console program is compiled at test time with the C# compiler Mono ships, read into the code
    // model by a project (its loading step) and written back by the project's last task, the compile task; the
    // written program runs under Mono and prints what the original prints.
    public class RoundTripTests
    {
        /// <summary>
        /// With no arguments, the expected output is as follows. The primes sum to 77, and the
        /// largest string is "quince". Evens(9) gives 0,2,4,6,8, which filters and scales to
        /// 20,40,60,80. The event line is 1 7 10, then 6 (Green|Blue has no named member), then
        /// 25.0. On a little-endian machine, `I` reads the low half of 0x100000002, giving 2. `Pad`
        /// yields "&lt;3". The switch takes "beta", and `Main` returns 3.
        /// </summary>
        private const string program = @"
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

[AttributeUsage( AttributeTargets.All )]
class NoteAttribute : Attribute
{
    public NoteAttribute( string text ) { Text = text; }
    public string Text;
    public int Level { get; set; }
    public Type Kind;
}

enum Color : byte { Red = 1, Green = 2, Blue = 4 }

[StructLayout( LayoutKind.Explicit, Size = 16 )]
struct Overlay { [FieldOffset( 0 )] public long L; [FieldOffset( 0 )] public int I; }

class Box<T> where T : new()
{
    public static int Count;
    static Box() { Count = 10; }
    public T Value = new T();
    public event EventHandler Changed;
    public void Set( T value ) { Value = value; Changed?.Invoke( this, EventArgs.Empty ); }
}

class Counter { public int N; }

static class Program
{
    private static readonly int[] primes = { 2, 3, 5, 7, 11, 13, 17, 19 };
    private const decimal price = 12.5m;

    static T Max<T>( List<T> items ) where T : IComparable<T>
    {
        T best = items[0];
        foreach ( T item in items ) if ( item.CompareTo( best ) > 0 ) best = item;
        return best;
    }

    static IEnumerable<int> Evens( int limit ) { for ( int i = 0; i < limit; i += 2 ) yield return i; }

    static string Pad( string s = ""<"", params int[] values ) { return s + values.Sum(); }

    [DllImport( ""libc"" )] static extern int getpid();

    [Note( ""main"", Level = 3, Kind = typeof( Program ) )]
    static int Main( string[] args )
    {
        Console.WriteLine( ""primes "" + primes.Sum() + "" max "" + Max( new List<string> { ""pear"", ""quince"", ""apple"" } ) );
        Console.WriteLine( ""evens "" + string.Join( "","", Evens( 9 ).Where( i => i > 0 ).Select( i => i * 10 ) ) );
        int fired = 0;
        Box<Counter> box = new Box<Counter>();
        box.Changed += ( s, e ) => fired++;
        box.Set( new Counter { N = 7 } );
        Console.WriteLine( ""event "" + fired + "" "" + box.Value.N + "" "" + Box<Counter>.Count + "" "" + ( Color.Green | Color.Blue ) + "" "" + price * 2 );
        Overlay overlay = new Overlay { L = 0x100000002 };
        Console.WriteLine( ""overlay "" + overlay.I + "" "" + Marshal.SizeOf( typeof( Overlay ) ) + "" "" + ( getpid() > 0 ) + "" "" + Pad( values: new[] { 1, 2 } ) );
        NoteAttribute note = (NoteAttribute) typeof( Program ).GetMethod( ""Main"", BindingFlags.NonPublic | BindingFlags.Static ).GetCustomAttributes( false )[0];
        Console.WriteLine( ""attribute "" + note.Text + "" "" + note.Level + "" "" + note.Kind.Name );
        try { throw new InvalidOperationException( ""boom"" ); }
        catch ( InvalidOperationException e ) when ( e.Message.Length > 0 ) { Console.WriteLine( ""caught "" + e.Message ); }
        finally { Console.WriteLine( ""finally"" ); }
        switch ( args.Length > 0 ? args[0] : ""beta"" )
        {
            case ""alpha"": Console.WriteLine( ""A"" ); break;
            case ""beta"": Console.WriteLine( ""B"" ); break;
            case ""gamma"": Console.WriteLine( ""G"" ); break;
            case ""delta"": Console.WriteLine( ""D"" ); break;
            case ""epsilon"": Console.WriteLine( ""E"" ); break;
            case ""zeta"": Console.WriteLine( ""Z"" ); break;
            case ""eta"": Console.WriteLine( ""H"" ); break;
            default: Console.WriteLine( ""?"" ); break;
        }
        return 3;
    }
}
";

        /// <summary>
        /// The guards make construction repeatable, since each test gets its own instance.
        /// </summary>
        public RoundTripTests()
        {
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();

            // The system services a host registers (the engine's application information reads them).
            if ( !SystemServiceLocator.TryGetService( out IRegistryService _ ) )
                PostSharp.Platform.NetFramework.NetFrameworkDefaultSystemServices.Initialize();

            // What a host registers on a runtime without the native strong-name interface.
            if ( !SystemServiceLocator.TryGetService( out IStrongNameService _ ) )
                SystemServiceLocator.SetService<IStrongNameService>( new ManagedStrongNameService(), true );
        }

        /// <summary>
        /// Runs a program without a shell and returns its exit code with standard output followed
        /// by standard error. Tuple equality then compares the two runs on both values.
        /// </summary>
        private static (int ExitCode, string Output) Run( string fileName, string arguments )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( fileName, arguments )
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };

            using Process process = Process.Start( startInfo );
            // Both streams are drained before the wait, so the text is complete when the exit code
            // is read.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void WrittenProgramRunsLikeTheOriginal()
        {
            string directory = Path.Combine( Path.GetTempPath(), "engine-roundtrip-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( directory );

            try
            {
                string source = Path.Combine( directory, "Program.cs" );
                string input = Path.Combine( directory, "Program.exe" );
                string output = Path.Combine( directory, "out", "Program.exe" );
                File.WriteAllText( source, program );

                // `-debug-` turns off debug information, so the executable is the only file the
                // project has to read.
                var compiler = Run( "mcs", "-debug- -out:\"" + input + "\" \"" + source + "\"" );
                Assert.True( compiler.ExitCode == 0, compiler.Output );

                ProjectInvocationParameters parameters = new ProjectInvocationParameters( new[] { "default" } );
                parameters.Properties["Input"] = input;
                parameters.Properties["Output"] = output;

                using ( Project project = new Project( parameters ) )
                {
                    Assert.True( project.Load() );
                    Assert.True( project.Execute() );
                }

                // Both runs get no arguments, so the string switch takes its "beta" case in each.
                var expected = Run( "mono", "\"" + input + "\"" );
                var actual = Run( "mono", "\"" + output + "\"" );
                // Exit code 3 shows the original reached the end of `Main`. The tuple comparison
                // then demands the same code and identical text from the written program.
                Assert.Equal( 3, expected.ExitCode );
                Assert.Equal( expected, actual );
            }
            finally
            {
                Directory.Delete( directory, true );
            }
        }

        [Fact]
        public void StrongNamedProgramIsSignedWithItsKey()
        {
            string directory = Path.Combine( Path.GetTempPath(), "engine-signing-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( directory );

            try
            {
                string key = Path.Combine( directory, "key.snk" );
                string source = Path.Combine( directory, "Signed.cs" );
                string input = Path.Combine( directory, "Signed.exe" );
                string output = Path.Combine( directory, "out", "Signed.exe" );
                File.WriteAllText( source, "static class Program { static void Main() { System.Console.WriteLine( typeof( Program ).Assembly.FullName ); } }" );

                // `sn -k` creates the key pair used both to compile and to re-sign; `-q`
                // suppresses the tool's banner.
                Assert.Equal( 0, Run( "sn", "-q -k \"" + key + "\"" ).ExitCode );
                var compiler = Run( "mcs", "-keyfile:\"" + key + "\" -out:\"" + input + "\" \"" + source + "\"" );
                Assert.True( compiler.ExitCode == 0, compiler.Output );

                ProjectInvocationParameters parameters = new ProjectInvocationParameters( new[] { "default" } );
                parameters.Properties["Input"] = input;
                parameters.Properties["Output"] = output;
                // `SignAssembly` and `PrivateKeyLocation` point the project at the same key file
                // the compiler used.
                parameters.Properties["SignAssembly"] = "true";
                parameters.Properties["PrivateKeyLocation"] = key;

                using ( Project project = new Project( parameters ) )
                {
                    Assert.True( project.Load() );
                    Assert.True( project.Execute() );
                }

                var verification = Run( "sn", "-q -v \"" + output + "\"" );
                Assert.True( verification.ExitCode == 0, verification.Output );
                using ( PEReader reader = new PEReader( File.OpenRead( output ) ) )
                    Assert.Equal( CorFlags.StrongNameSigned, reader.PEHeaders.CorHeader.Flags & CorFlags.StrongNameSigned );
                // The program prints its assembly's full name, which includes the public key
                // token. Equal output shows the written file keeps the identity the key gave it.
                Assert.Equal( Run( "mono", "\"" + input + "\"" ), Run( "mono", "\"" + output + "\"" ) );
            }
            finally
            {
                Directory.Delete( directory, true );
            }
        }

        // A 64-bit program with mapped data (the initial values of a static array) and unmanaged resources (the version
        // resource the compiler adds) is written with its sections in address order and an image size that covers them.
        [Fact]
        public void SixtyFourBitProgramWithDataAndResourcesKeepsItsSectionsInTheImage()
        {
            string directory = Path.Combine( Path.GetTempPath(), "engine-sections-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( directory );

            try
            {
                string source = Path.Combine( directory, "Wide.cs" );
                string input = Path.Combine( directory, "Wide.exe" );
                string output = Path.Combine( directory, "out", "Wide.exe" );
                // The eight-int initializer makes the compiler emit 32 bytes of mapped data. The
                // program prints the last element, 19.
                File.WriteAllText( source, "static class Program { static readonly int[] primes = { 2, 3, 5, 7, 11, 13, 17, 19 }; " +
                                           "static void Main() { System.Console.WriteLine( primes[7] ); } }" );
                // `-platform:x64` makes the compiler emit a 64-bit image.
                var compiler = Run( "mcs", "-platform:x64 -out:\"" + input + "\" \"" + source + "\"" );
                Assert.True( compiler.ExitCode == 0, compiler.Output );

                ProjectInvocationParameters parameters = new ProjectInvocationParameters( new[] { "default" } );
                parameters.Properties["Input"] = input;
                parameters.Properties["Output"] = output;

                using ( Project project = new Project( parameters ) )
                {
                    Assert.True( project.Load() );
                    Assert.True( project.Execute() );
                }

                using PEReader reader = new PEReader( File.OpenRead( output ) );
                var sections = reader.PEHeaders.SectionHeaders;
                // The written sections must come in exactly this order.
                Assert.Equal( new[] { ".text", ".rsrc", ".data" }, sections.Select( s => s.Name ) );
                // Sorting the virtual addresses and comparing the result with the header order
                // holds only if the addresses already ascend.
                Assert.Equal( sections.Select( s => s.VirtualAddress ).OrderBy( a => a ), sections.Select( s => s.VirtualAddress ) );
                // The image size must reach at least the last section's end, that is, its virtual
                // address plus its virtual size.
                Assert.True( reader.PEHeaders.PEHeader.SizeOfImage >= sections.Last().VirtualAddress + sections.Last().VirtualSize );
            }
            finally
            {
                Directory.Delete( directory, true );
            }
        }

        // A program compiled for the .NET Framework that calls a .NET Standard 2.0 library (compiled against the
        // reference assemblies of the standard, so its references go to netstandard): the program is written back and
        // runs beside the library like the original.
        [Fact]
        public void ProgramReferencingANetStandardLibraryRunsLikeTheOriginal()
        {
            string directory = Path.Combine( Path.GetTempPath(), "engine-netstandard-" + Guid.NewGuid().ToString( "N" ) );
            // The `out` directory is created up front because the library is copied into it before
            // the project runs.
            Directory.CreateDirectory( Path.Combine( directory, "out" ) );

            try
            {
                // Reference assemblies for .NET Standard 2.0 are expected in a `netstandard2.0`
                // folder beside the test binaries.
                string netStandard = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "netstandard2.0" );
                // The facade sits in `Facades` under the runtime's `mscorlib` directory. It lets
                // the program compile against a library whose types reference `netstandard`.
                string facade = Path.Combine( Path.GetDirectoryName( typeof(object).Assembly.Location ), "Facades", "netstandard.dll" );
                File.WriteAllText( Path.Combine( directory, "Lib.cs" ),
                                   "using System.Linq; public class Greeter { public string Greet( System.Collections.Generic.IEnumerable<string> names ) " +
                                   "=> \"hello \" + string.Join( \",\", names.Select( n => n.ToUpperInvariant() ) ); }" );
                File.WriteAllText( Path.Combine( directory, "App.cs" ),
                                   "static class Program { static int Main() { System.Console.WriteLine( new Greeter().Greet( new[] { \"a\", \"b\" } ) ); return 5; } }" );

                // `-nostdlib` and `-noconfig` keep `mscorlib` and the default references out, so
                // the library references only `netstandard`.
                var library = Run( "mcs", "-nostdlib -noconfig -t:library -r:\"" + Path.Combine( netStandard, "netstandard.dll" ) + "\" -out:\"" +
                                          Path.Combine( directory, "Lib.dll" ) + "\" \"" + Path.Combine( directory, "Lib.cs" ) + "\"" );
                Assert.True( library.ExitCode == 0, library.Output );
                var program = Run( "mcs", "-r:\"" + Path.Combine( directory, "Lib.dll" ) + "\" -r:\"" + facade + "\" -out:\"" + Path.Combine( directory, "App.exe" ) +
                                          "\" \"" + Path.Combine( directory, "App.cs" ) + "\"" );
                Assert.True( program.ExitCode == 0, program.Output );
                // The written program runs from `out` and must find the library beside it.
                File.Copy( Path.Combine( directory, "Lib.dll" ), Path.Combine( directory, "out", "Lib.dll" ) );

                ProjectInvocationParameters parameters = new ProjectInvocationParameters( new[] { "default" } );
                parameters.Properties["Input"] = Path.Combine( directory, "App.exe" );
                parameters.Properties["Output"] = Path.Combine( directory, "out", "App.exe" );

                using ( Project project = new Project( parameters ) )
                {
                    Assert.True( project.Load() );
                    Assert.True( project.Execute() );
                }

                var expected = Run( "mono", "\"" + Path.Combine( directory, "App.exe" ) + "\"" );
                // `Greet` uppercases each name and joins them with commas, so {"a","b"} gives
                // "hello A,B", with exit code 5.
                Assert.Equal( ( 5, "hello A,B" ), ( expected.ExitCode, expected.Output.Trim() ) );
                Assert.Equal( expected, Run( "mono", "\"" + Path.Combine( directory, "out", "App.exe" ) + "\"" ) );
            }
            finally
            {
                Directory.Delete( directory, true );
            }
        }

        // A library compiled by Roslyn keeps every custom attribute on its parent, including those on interface
        // implementations and generic parameter constraints (nullable annotations), whose rows the writer maps.
        [Fact]
        public void LibraryKeepsItsCustomAttributes()
        {
            // The input is the Immutable collections assembly the tests already load, so no
            // compile step is needed.
            string input = typeof(System.Collections.Immutable.ImmutableArray).Assembly.Location;
            // The output keeps the input's file name inside a fresh temporary directory.
            string output = Path.Combine( Path.GetTempPath(), "engine-library-" + Guid.NewGuid().ToString( "N" ), Path.GetFileName( input ) );

            try
            {
                ProjectInvocationParameters parameters = new ProjectInvocationParameters( new[] { "default" } );
                parameters.Properties["Input"] = input;
                parameters.Properties["Output"] = output;

                using ( Project project = new Project( parameters ) )
                {
                    Assert.True( project.Load() );
                    Assert.True( project.Execute() );
                }

                // The per-parent-kind summaries must be equal, so no attribute may be dropped or
                // moved to another kind of parent.
                Assert.Equal( CountCustomAttributesByParent( input ), CountCustomAttributesByParent( output ) );
            }
            finally
            {
                // Only the output's directory is deleted; the input assembly is left in place.
                Directory.Delete( Path.GetDirectoryName( output ), true );
            }
        }

        /// <summary>
        /// Summarizes a file's custom attributes as counts grouped by parent handle kind and
        /// ordered by that kind's enum value. An example is "TypeDefinition=3,MethodDefinition=5".
        /// Equal strings mean equal counts per kind.
        /// </summary>
        private static string CountCustomAttributesByParent( string file )
        {
            using FileStream stream = File.OpenRead( file );
            using System.Reflection.PortableExecutable.PEReader reader = new System.Reflection.PortableExecutable.PEReader( stream );
            System.Reflection.Metadata.MetadataReader metadata = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader( reader );

            return string.Join( ",", metadata.CustomAttributes.Select( h => metadata.GetCustomAttribute( h ).Parent.Kind )
                                             .GroupBy( k => k ).OrderBy( g => g.Key ).Select( g => g.Key + "=" + g.Count() ) );
        }
    }
}
