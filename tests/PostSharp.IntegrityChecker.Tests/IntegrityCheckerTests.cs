using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Mono.Cecil;
using Xunit;

namespace PostSharp.IntegrityChecker.Tests
{
    // Lays out a redistributable folder with the checker in it and starts the checker under Mono from there.
    public class IntegrityCheckerTests : IDisposable
    {
        readonly string built = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.IntegrityChecker.exe" );
        readonly string folder = Path.Combine( Path.GetTempPath(), "signed-" + Guid.NewGuid().ToString( "N" ) );

        public IntegrityCheckerTests()
        {
            Directory.CreateDirectory( Path.Combine( this.folder, "sub" ) );
            Directory.CreateDirectory( Path.Combine( this.folder, "bin" ) );
            File.WriteAllText( Path.Combine( this.folder, "a.txt" ), "a" );
            File.WriteAllText( Path.Combine( this.folder, "sub", "b.txt" ), "b" );
            File.WriteAllText( Path.Combine( this.folder, "bin", "skipped.txt" ), "c" );
        }

        public void Dispose() => Directory.Delete( this.folder, true );

        // The signature of the folder, in the form InjectSignatureAspect writes into the "Files" resource
        // (computed by the checker's own Program.GetFiles), put into a copy of the checker in the folder.
        void Sign()
        {
            MethodInfo getFiles = Assembly.LoadFrom( this.built ).GetType( "PostSharp.IntegrityChecker.Program" )
                                          .GetMethod( "GetFiles", BindingFlags.Static | BindingFlags.NonPublic );
            var files = (Dictionary<string, string>) getFiles.Invoke( null, new object[] { this.folder } );
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter( stream );
            writer.Write( files.Count );
            foreach ( KeyValuePair<string, string> pair in files )
            {
                writer.Write( pair.Key );
                writer.Write( pair.Value );
            }

            writer.Flush();

            using ( AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly( this.built ) )
            {
                assembly.MainModule.Resources.Add( new EmbeddedResource( "Files", Mono.Cecil.ManifestResourceAttributes.Public, stream.ToArray() ) );
                assembly.Write( Path.Combine( this.folder, "PostSharp.IntegrityChecker.exe" ) );
            }
        }

        (int, string) Run()
        {
            ProcessStartInfo start = new ProcessStartInfo( "mono", "PostSharp.IntegrityChecker.exe" )
            {
                UseShellExecute = false, WorkingDirectory = this.folder, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using ( Process process = Process.Start( start ) )
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void OriginalCopyIsValid()
        {
            Sign();
            (int exitCode, string output) = Run();
            Assert.Equal( "Valid copy. Please verify the digital signature of PostSharp.IntegrityChecker.exe.", output.Trim() );
            Assert.Equal( 0, exitCode );
        }

        [Fact]
        public void ChangedCopyIsReported()
        {
            Sign();
            File.WriteAllText( Path.Combine( this.folder, "a.txt" ), "changed" );
            File.Delete( Path.Combine( this.folder, "sub", "b.txt" ) );
            File.WriteAllText( Path.Combine( this.folder, "c.txt" ), "new" );
            File.WriteAllText( Path.Combine( this.folder, "bin", "other.txt" ), "skipped" );

            (int exitCode, string output) = Run();
            Assert.Equal( 1, exitCode );
            Assert.Contains( "Modified file: ./a.txt.", output );
            Assert.Contains( "Missing file: ./sub/b.txt.", output );
            Assert.Contains( "New file: ./c.txt.", output );
            Assert.Contains( "not original: 1 missing file(s), 1 modified file(s), 1 new file(s).", output );
        }

        [Fact]
        public void CopyWithoutSignatureStops()
        {
            File.Copy( this.built, Path.Combine( this.folder, "PostSharp.IntegrityChecker.exe" ) );
            (int exitCode, string output) = Run();
            Assert.NotEqual( 0, exitCode );
            Assert.Contains( "ArgumentNullException", output );
        }
    }
}
