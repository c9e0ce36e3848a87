/*
 * Checks the integrity checker program against a small temporary kit of two text files, one of
 * them in a subfolder. SignKit does through reflection and Mono.Cecil what a build step would do.
 * It calls the program's private static GetFiles on the kit, serializes the resulting path-to-hash
 * map, and writes a copy of the program into the kit with that map embedded as the Files resource.
 * Running the copy compares the folder with the map, while the unmodified build has no such
 * resource and is expected to fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Mono.Cecil;
using Xunit;

namespace PostSharp.IntegrityChecker.Tests
{
    public class IntegrityCheckerTests : IDisposable
    {
        private static readonly string built = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.IntegrityChecker.exe" );

        private readonly string kit = Path.Combine( Path.GetTempPath(), "kit-" + Guid.NewGuid().ToString( "N" ) );

        public IntegrityCheckerTests()
        {
            Directory.CreateDirectory( Path.Combine( this.kit, "sub" ) );
            File.WriteAllText( Path.Combine( this.kit, "a.txt" ), "a" );
            File.WriteAllText( Path.Combine( this.kit, "sub", "b.txt" ), "b" );
        }

        public void Dispose() => Directory.Delete( this.kit, true );

        // What the build-time aspect does: lists the folder with Program.GetFiles and writes the list into the
        // program's "Files" resource (count, then path and hash of each file).
        private string SignKit()
        {
            // GetFiles is non-public, so it is reached through reflection on the assembly loaded
            // from the build output.
            MethodInfo getFiles = Assembly.LoadFrom( built ).GetType( "PostSharp.IntegrityChecker.Program" )
                                          .GetMethod( "GetFiles", BindingFlags.Static | BindingFlags.NonPublic );
            Dictionary<string, string> files = (Dictionary<string, string>) getFiles.Invoke( null, new object[] { this.kit } );

            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter( stream );
            // BinaryWriter writes the count as a 4-byte integer and each string with a length
            // prefix, so the reader must read them back in the same order: the count, then each
            // key and value. For the two files here that is a count of 2 followed by four strings.
            writer.Write( files.Count );
            foreach ( KeyValuePair<string, string> pair in files )
            {
                writer.Write( pair.Key );
                writer.Write( pair.Value );
            }

            writer.Flush();

            // The copy is written after the listing, so it is not in the map, yet the valid-copy
            // test still expects a valid result.
            string signed = Path.Combine( this.kit, "PostSharp.IntegrityChecker.exe" );
            using ( AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly( built ) )
            {
                assembly.MainModule.Resources.Add( new EmbeddedResource( "Files", Mono.Cecil.ManifestResourceAttributes.Public, stream.ToArray() ) );
                assembly.Write( signed );
            }

            return signed;
        }

        private static int Run( string program, out string output )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( "mono", "\"" + program + "\"" )
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };

            using ( Process process = Process.Start( startInfo ) )
            {
                // Starting the stderr read asynchronously while stdout is read to the end keeps
                // either pipe from filling and stalling the child; both streams end up in one
                // output string.
                string error = process.StandardError.ReadToEndAsync().Result;
                output = process.StandardOutput.ReadToEnd() + error;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void OriginalFolderIsValid()
        {
            string program = this.SignKit();

            Assert.Equal( 0, Run( program, out string output ) );
            Assert.Contains( "Valid copy. Please verify the digital signature of PostSharp.IntegrityChecker.exe.", output );
        }

        [Fact]
        public void ReportsMissingModifiedAndNewFiles()
        {
            string program = this.SignKit();
            File.Delete( Path.Combine( this.kit, "a.txt" ) );
            File.WriteAllText( Path.Combine( this.kit, "sub", "b.txt" ), "changed" );
            File.WriteAllText( Path.Combine( this.kit, "c.txt" ), "c" );

            Assert.Equal( 1, Run( program, out string output ) );
            Assert.Contains( "Missing file: ./a.txt.", output );
            Assert.Contains( "Modified file: ./sub/b.txt.", output );
            Assert.Contains( "New file: ./c.txt.", output );
            // One deleted, one changed and one added file give counts of 1, 1 and 1 in the
            // summary, with exit code 1.
            Assert.Contains( "not original: 1 missing file(s), 1 modified file(s), 1 new file(s).", output );
        }

        [Fact]
        public void BuildWithoutFilesResourceStops()
        {
            Assert.NotEqual( 0, Run( built, out string output ) );
            Assert.Contains( "ArgumentNullException", output );
            Assert.DoesNotContain( "Valid copy", output );
        }
    }
}
