/*
 * Runs the integrity checker end to end under Mono. The constructor lays out a small folder with
 * a.txt and sub/b.txt, and SignKit weaves the built checker against that folder and copies the
 * woven executable into it. The tests then run the checker and read its exit code and output. Run
 * starts each program through mono with both streams captured and, when given a profile folder,
 * points HOME and MONO_REGISTRY_PATH into it so licensing state stays out of the user's own
 * profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PostSharp.IntegrityChecker.Tests
{
    public class IntegrityCheckerTests : IDisposable
    {
        /// <summary>
        /// The unwoven checker as built beside the tests: it is the input of the weaving step, and
        /// the test that expects the checker to stop runs it directly.
        /// </summary>
        private static readonly string built = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.IntegrityChecker.exe" );

        private readonly string kit = Path.Combine( Path.GetTempPath(), "kit-" + Guid.NewGuid().ToString( "N" ) );

        public IntegrityCheckerTests()
        {
            Directory.CreateDirectory( Path.Combine( this.kit, "sub" ) );
            File.WriteAllText( Path.Combine( this.kit, "a.txt" ), "a" );
            File.WriteAllText( Path.Combine( this.kit, "sub", "b.txt" ), "b" );
        }

        public void Dispose() => Directory.Delete( this.kit, true );

        // The build that signs the folder: on a fresh profile where the licensing tool opened the evaluation, the built
        // checker is woven by the command line with the folder to sign (InjectSignatureAspect writes its list into the
        // Files resource), and the woven checker is copied into the folder.
        private string SignKit()
        {
            string profile = Path.Combine( this.kit + "-profile" );
            Directory.CreateDirectory( Path.Combine( profile, "home" ) );
            Directory.CreateDirectory( Path.Combine( profile, "machine" ) );
            // Copied before weaving, so it is already in the folder when the folder's contents are
            // signed.
            File.Copy( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.dll" ), Path.Combine( this.kit, "PostSharp.dll" ) );

            try
            {
                // The evaluation must succeed on the fresh profile first, because the weaving
                // command then runs on that same profile.
                Assert.Equal( 0, Run( profile, Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Licensing.exe" ), "StartEvaluation", out _ ) );

                string woven = Path.Combine( profile, "out", "PostSharp.IntegrityChecker.exe" );
                // The command's output is the assert message, so a failed weave shows the
                // compiler's errors.
                Assert.True( Run( profile, Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Compiler.Hosting.CommandLine.exe" ),
                                  "/nologo \"" + built + "\" \"/P:Output=" + woven + "\" \"/P:SignedDirectory=" + this.kit + "\"", out string output ) == 0,
                             output );

                string signed = Path.Combine( this.kit, "PostSharp.IntegrityChecker.exe" );
                // The woven checker lands in the folder after signing, yet the tests show it is
                // not reported as a new file.
                File.Copy( woven, signed );
                return signed;
            }
            finally
            {
                // The profile is deleted whether weaving succeeded or not.
                Directory.Delete( profile, true );
            }
        }

        private static int Run( string program, out string output ) => Run( null, program, "", out output );

        // Runs a program under Mono, on a profile (HOME is Mono's HKEY_CURRENT_USER, MONO_REGISTRY_PATH its HKEY_LOCAL_MACHINE).
        private static int Run( string profile, string program, string arguments, out string output )
        {
            // The program path is quoted so that a temp path containing spaces stays one argument.
            ProcessStartInfo startInfo = new ProcessStartInfo( "mono", "\"" + program + "\" " + arguments )
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };

            if ( profile != null )
            {
                startInfo.EnvironmentVariables["HOME"] = Path.Combine( profile, "home" );
                startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine( profile, "machine" );
            }

            using ( Process process = Process.Start( startInfo ) )
            {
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

            // Exit code 1, with one line per change; paths are relative to the folder root, with a
            // ./ prefix and / separators.
            Assert.Equal( 1, Run( program, out string output ) );
            Assert.Contains( "Missing file: ./a.txt.", output );
            Assert.Contains( "Modified file: ./sub/b.txt.", output );
            Assert.Contains( "New file: ./c.txt.", output );
            Assert.Contains( "not original: 1 missing file(s), 1 modified file(s), 1 new file(s).", output );
        }

        [Fact]
        public void BuildWithoutFilesResourceStops()
        {
            // The unwoven build carries no Files resource, so it must exit nonzero with an
            // ArgumentNullException and never report a valid copy.
            Assert.NotEqual( 0, Run( built, out string output ) );
            Assert.Contains( "ArgumentNullException", output );
            Assert.DoesNotContain( "Valid copy", output );
        }
    }
}
