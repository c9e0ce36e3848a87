using System;
using System.Diagnostics;
using System.IO;

namespace PostSharp.Compiler.Hosting.Tests
{
    /// <summary>
    /// A scratch directory, with its own (emulated) registry, in which the command line is started the way its user
    /// starts it: <c>mono PostSharp.Compiler.Hosting.CommandLine.exe …</c>.
    /// </summary>
    internal sealed class HostRunner : IDisposable
    {
        public static readonly string Configuration = new DirectoryInfo( AppDomain.CurrentDomain.BaseDirectory ).Parent.Name;

        public static readonly string RepositoryRoot = Path.GetFullPath( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".." ) );

        private static readonly string exe = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Compiler.Hosting.CommandLine.exe" );

        public HostRunner()
        {
            this.Directory = Path.Combine( Path.GetTempPath(), "pshost-" + Guid.NewGuid().ToString( "N" ) );
            System.IO.Directory.CreateDirectory( this.Directory );
        }

        public string Directory { get; }

        public string Output { get; private set; }

        public string PathOf( string relativePath ) => Path.Combine( this.Directory, relativePath );

        public void Write( string relativePath, string content )
        {
            string path = this.PathOf( relativePath );
            System.IO.Directory.CreateDirectory( Path.GetDirectoryName( path ) );
            File.WriteAllText( path, content );
        }

        /// <summary>
        /// Writes an assembly to process (any assembly: the runtime library's).
        /// </summary>
        public void WriteAssembly( string relativePath )
        {
            File.Copy( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.dll" ), this.PathOf( relativePath ) );
        }

        public int Run( string arguments ) => this.Start( Type.GetType( "Mono.Runtime" ) != null ? "mono" : exe,
                                                           Type.GetType( "Mono.Runtime" ) != null ? "\"" + exe + "\" " + arguments : arguments );

        public int Start( string fileName, string arguments )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( fileName, arguments )
            {
                WorkingDirectory = this.Directory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = this.PathOf( "registry" );
            startInfo.EnvironmentVariables["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1";
            startInfo.EnvironmentVariables["MSBUILDDISABLENODEREUSE"] = "1";

            using ( Process process = Process.Start( startInfo ) )
            {
                var errors = process.StandardError.ReadToEndAsync();
                this.Output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            try
            {
                System.IO.Directory.Delete( this.Directory, true );
            }
            catch ( IOException )
            {
            }
        }
    }
}
