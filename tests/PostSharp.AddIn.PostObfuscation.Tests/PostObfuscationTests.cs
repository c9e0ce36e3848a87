/*
 * Builds a small program twice with mcs: once as written, and once with its type and members
 * renamed as the map file lists them and a build-time member-name table embedded as a resource. It
 * then drives the PostSharp command-line host under mono with the add-in's plug-in file. The remap
 * task runs on the renamed build and is checked three ways: the host's report, the table written
 * into the new image, and the rewritten program still printing its greeting. The stack-frame task
 * runs on the build as written and is checked through the frames file it writes. A theory checks
 * that the remap task exits with an error on a bad table header or on an Other kind given without
 * its class. Each instance works in its own temporary folder, and every process starts there so
 * the relative paths in its arguments resolve against that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace PostSharp.AddIn.PostObfuscation.Tests
{
    /// <summary>
    /// The add-in run by the command-line host (<c>/A:</c> its plug-in file) on a program compiled at test time twice: as
    /// written, and as an obfuscator would leave it (types and members renamed as the map file of the test says, with the
    /// member-name table that the build embeds).
    /// </summary>
    public class PostObfuscationTests : IDisposable
    {
        /// <summary>
        /// The program as written. Hello is overloaded, so the map must tell the two apart by
        /// signature, and Main's call to Hello(string) is what the final run prints.
        /// </summary>
        private const string original = @"
namespace Demo
{
    public class Greeter
    {
        public string Greeting = ""hello "";
        public string Hello( string name ) { return Greeting + name; }
        public string Hello( int count ) { return Greeting + count; }
    }
}
static class Program { static void Main() { System.Console.WriteLine( new Demo.Greeter().Hello( ""you"" ) ); } }
";

        /// <summary>
        /// The same program renamed by the map below: Greeter is a, Hello(string) is b, Hello(int)
        /// is c and Greeting is d. Here c is declared before b, so the overloads are not in the
        /// order of the program as written.
        /// </summary>
        private const string obfuscated = @"
public class a
{
    public string d = ""hello "";
    public string c( int count ) { return d + count; }
    public string b( string name ) { return d + name; }
}
static class Program { static void Main() { System.Console.WriteLine( new a().b( ""you"" ) ); } }
";

        /// <summary>
        /// Pairs each old name with its new one; methods carry a signature that separates the two
        /// Hello overloads, and the module name matches the Program.exe that both builds produce.
        /// </summary>
        private const string map = @"<dotfuscatorMap version='1.1'><mapping><module><name>Program.exe</name>
  <type><name>Demo.Greeter</name><newname>a</newname>
    <methodlist>
      <method><signature>System.String(System.String)</signature><name>Hello</name><newname>b</newname></method>
      <method><signature>System.String(System.Int32)</signature><name>Hello</name><newname>c</newname></method>
    </methodlist>
    <fieldlist><field><signature>string</signature><name>Greeting</name><newname>d</newname></field></fieldlist>
  </type>
</module></mapping></dotfuscatorMap>";

        /// <summary>
        /// xUnit creates one instance per test, so each test gets a fresh folder that no other test
        /// shares, and Dispose deletes it with everything in it.
        /// </summary>
        private readonly string directory = Path.Combine( Path.GetTempPath(), "psobf-" + Guid.NewGuid().ToString( "N" ) );

        public PostObfuscationTests()
        {
            // home and machine receive the host's user-profile and registry folders (see Run);
            // orig and obf take the two builds.
            foreach ( string folder in new[] { "home", "machine", "orig", "obf" } )
                Directory.CreateDirectory( Path.Combine( this.directory, folder ) );
        }

        public void Dispose() => Directory.Delete( this.directory, true );

        [Fact]
        public void TheTasksMapTheMemberNameTableAndTheStackFramesToTheObfuscatedNames()
        {
            File.WriteAllText( Path.Combine( this.directory, "orig/Program.cs" ), original );
            File.WriteAllText( Path.Combine( this.directory, "obf/Program.cs" ), obfuscated );
            File.WriteAllText( Path.Combine( this.directory, "map.xml" ), map );
            // Two build-time entries: Hello with its full signature as written, and Greeting with
            // no signature, which becomes offset 0. The hints are ECMA-335 metadata tokens of
            // MethodDef row 1 and Field row 1.
            File.WriteAllBytes( Path.Combine( this.directory, "table.bin" ),
                                BuildTimeTable( ( "Hello", "Demo.Greeter.Hello(System.String)", 0x06000001u ), ( "Greeting", null, 0x04000001u ) ) );
            Assert.Equal( 0, RunProcess( "mcs", "-out:orig/Program.exe orig/Program.cs", out string compilerOutput ) );
            // The renamed build embeds table.bin under the resource name the task reads; if
            // compiling fails, the compiler's messages become the assertion message.
            Assert.True( RunProcess( "mcs", "-out:obf/Program.exe -resource:table.bin,PostSharp.MemberNameTable.1 obf/Program.cs", out compilerOutput ) == 0, compilerOutput );

            // The plug-in file sits beside the test assembly and reaches the host through /A:.
            string plugIn = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.AddIn.PostObfuscation.psplugin" );
            // Each project file puts one task element in place of {0}.
            const string project = "<Project xmlns='http://schemas.postsharp.org/1.0/configuration'><Tasks>{0}</Tasks></Project>";

            // On the obfuscated program: the table names the obfuscated members (read back from the written program).
            File.WriteAllText( Path.Combine( this.directory, "Remap.psproj" ),
                               string.Format( project, "<PostObfuscationRemap DotfuscatorMapFiles='map.xml' Obfuscator='Dotfuscator' UnobfuscatedSearchPath='orig'/>" ) );
            // The host reads obf/Program.exe and writes the rewritten image to out/Program.exe
            // through the Output property; its console output must report how the table's
            // signature was mapped.
            Assert.True( this.Run( "obf/Program.exe Remap.psproj /A:\"" + plugIn + "\" /P:Output=out/Program.exe", out string output ) == 0, output );
            Assert.Contains( "Demo.Greeter.Hello(System.String) -> 'a.b(System.String)'", output );

            // Assembly.Load(byte[]) reads the rewritten image from memory to reach its resource.
            // That resource must now hold the run-time table as name/signature pairs: b with
            // a.b(System.String), then d with no signature.
            byte[] image = File.ReadAllBytes( Path.Combine( this.directory, "out/Program.exe" ) );
            using ( Stream table = Assembly.Load( image ).GetManifestResourceStream( "PostSharp.MemberNameTable.1" ) )
                Assert.Equal( new[] { "b", "a.b(System.String)", "d", null }, ReadRunTimeTable( table ) );

            // Running the rewritten program shows that it still works: Main calls b("you") and
            // prints hello you.
            Assert.Equal( 0, RunProcess( "mono", "out/Program.exe", out string programOutput ) );
            Assert.Equal( "hello you", programOutput.Trim() );

            // On the original program: each method's frame beside the obfuscated one.
            File.WriteAllText( Path.Combine( this.directory, "Frames.psproj" ),
                               string.Format( project, "<StackFrameMap DotfuscatorMapFiles='map.xml' Obfuscator='Dotfuscator' ObfuscatedSearchPath='obf' OutputFile='frames.txt'/>" ) );
            // Runs on the build as written and finds the renamed build in obf; the Output property
            // sends the rewritten image to out2 so it does not overwrite the first run's image.
            Assert.True( this.Run( "orig/Program.exe Frames.psproj /A:\"" + plugIn + "\" /P:Output=out2/Program.exe", out output ) == 0, output );

            // Each frames line pairs an original method, with its parameter names, with its
            // renamed counterpart. Both overloads are checked, so the map's signatures must have
            // kept them apart.
            string frames = File.ReadAllText( Path.Combine( this.directory, "frames.txt" ) );
            Assert.Contains( "Demo.Greeter.Hello(System.String name) : a.b(System.String name)", frames );
            Assert.Contains( "Demo.Greeter.Hello(System.Int32 count) : a.c(System.Int32 count)", frames );
        }

        // Refused: an obfuscator of kind Other without its class, a table that is not the build's.
        [Theory]
        [InlineData( "Obfuscator='Other'", "error PSDF09" )]
        [InlineData( "Obfuscator='Dotfuscator'", "error PSDF01: The resource PostSharp.MemberNameTable.1 has an invalid header." )]
        public void TheRemapTaskRefusesWhatItCannotMap( string obfuscator, string error )
        {
            File.WriteAllText( Path.Combine( this.directory, "obf/Program.cs" ), obfuscated );
            File.WriteAllText( Path.Combine( this.directory, "map.xml" ), map );
            // Eight zero bytes make a header whose signature and count are both zero; the second
            // case reports exactly that header as invalid. orig stays empty in this test.
            File.WriteAllBytes( Path.Combine( this.directory, "table.bin" ), new byte[8] );
            Assert.Equal( 0, RunProcess( "mcs", "-out:obf/Program.exe -resource:table.bin,PostSharp.MemberNameTable.1 obf/Program.cs", out _ ) );
            File.WriteAllText( Path.Combine( this.directory, "Remap.psproj" ),
                               "<Project xmlns='http://schemas.postsharp.org/1.0/configuration'><Tasks><PostObfuscationRemap DotfuscatorMapFiles='map.xml' " +
                               obfuscator + " UnobfuscatedSearchPath='orig'/></Tasks></Project>" );

            string plugIn = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.AddIn.PostObfuscation.psplugin" );
            // Both cases must make the host exit with 1, and the expected error code must appear
            // in the combined stdout and stderr.
            Assert.Equal( 1, this.Run( "obf/Program.exe Remap.psproj /A:\"" + plugIn + "\" /P:Output=out/Program.exe", out string output ) );
            Assert.Contains( error, output );
        }

        // The table as the build writes it: header (signature, count), name entries, info entries, then the strings.
        private static byte[] BuildTimeTable( params (string Name, string Signature, uint Hint)[] members )
        {
            MemoryStream strings = new MemoryStream();
            // Strings start after the 8-byte header, one 8-byte name entry per member and one
            // 16-byte info entry per member. For the first test's two members that is 8 + 16 + 32
            // = 56.
            int stringsOffset = 8 + members.Length * 8 + members.Length * 16;

            // Appends a 2-byte length and the UTF-8 bytes, and returns the string's offset from
            // the table's start. In the first test, Hello lands at 56 and the next string at 56 +
            // 2 + 5 = 63. Null gives 0, an offset no string can have because the header sits
            // there. Equal strings are not shared: each call writes a new copy.
            int AddString( string value )
            {
                if ( value == null )
                    return 0;

                int offset = stringsOffset + (int) strings.Length;
                byte[] bytes = Encoding.UTF8.GetBytes( value );
                strings.Write( BitConverter.GetBytes( (short) bytes.Length ), 0, 2 );
                strings.Write( bytes, 0, bytes.Length );
                return offset;
            }

            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter( stream );
            writer.Write( 0x45ef4d01 );
            writer.Write( members.Length );
            // Name entries hold the name offset, then the signature offset. AddString runs as each
            // entry is written, so the strings appear in the order the entries claim them.
            foreach ( var member in members )
            {
                writer.Write( AddString( member.Name ) );
                writer.Write( AddString( member.Signature ) );
            }

            // Info entries hold the assembly, namespace and type-name offsets, then the 4-byte
            // hint; every member here belongs to Demo.Greeter of Program.
            foreach ( var member in members )
            {
                writer.Write( AddString( "Program, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null" ) );
                writer.Write( AddString( "Demo" ) );
                writer.Write( AddString( "Greeter" ) );
                writer.Write( member.Hint );
            }

            // The strings follow the entries directly, which is what stringsOffset assumed.
            writer.Write( strings.ToArray() );
            return stream.ToArray();
        }

        // The names and signatures of the run-time table (signature 0x45ef4d00).
        private static string[] ReadRunTimeTable( Stream stream )
        {
            // Checks the run-time signature, then reads count × 2 offsets from byte 8 on: name and
            // signature interleaved, the same layout as the build-time name entries. Any info
            // entries are not read. Offset 0 gives null; otherwise a 2-byte length at the offset
            // precedes the UTF-8 bytes.
            byte[] content = new byte[stream.Length];
            stream.Read( content, 0, content.Length );
            Assert.Equal( 0x45ef4d00, BitConverter.ToInt32( content, 0 ) );

            string[] names = new string[BitConverter.ToInt32( content, 4 ) * 2];
            for ( int i = 0; i < names.Length; i++ )
            {
                int offset = BitConverter.ToInt32( content, 8 + i * 4 );
                names[i] = offset == 0 ? null : Encoding.UTF8.GetString( content, offset + 2, BitConverter.ToInt16( content, offset ) );
            }

            return names;
        }

        /// <summary>
        /// Runs the host exe under mono from the test's folder, with /nologo ahead of the caller's
        /// arguments.
        /// </summary>
        private int Run( string arguments, out string output )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( "mono",
                                                               "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Compiler.Hosting.CommandLine.exe" ) +
                                                               "\" /nologo " + arguments )
            {
                WorkingDirectory = this.directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // HOME and MONO_REGISTRY_PATH point into the test's folder, so whatever the host keeps
            // in a user profile or registry is read and written there and deleted with it.
            startInfo.EnvironmentVariables["HOME"] = Path.Combine( this.directory, "home" );
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine( this.directory, "machine" );

            return Run( startInfo, out output );
        }

        /// <summary>
        /// Runs a tool such as mcs or mono in the test's folder, with the test process's own
        /// environment.
        /// </summary>
        private int RunProcess( string fileName, string arguments, out string output )
            => Run( new ProcessStartInfo( fileName, arguments )
                    {
                        WorkingDirectory = this.directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
                    }, out output );

        /// <summary>
        /// Stderr is read asynchronously while stdout is read to its end; reading them one after
        /// the other could block if the child filled the stderr pipe while the parent waited on
        /// stdout. The output is stdout followed by stderr, and the exit code is read after
        /// WaitForExit.
        /// </summary>
        private static int Run( ProcessStartInfo startInfo, out string output )
        {
            using ( Process process = Process.Start( startInfo ) )
            {
                var errors = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
