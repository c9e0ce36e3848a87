/*
 * Gives each test a fresh temporary folder, writes project and source files into it, and starts
 * dotnet or another program there with both output streams captured. The paths to the targets, the
 * runtime library and the licensing tool are derived from the test binaries' location and build
 * configuration. UseNewProfile stores environment variables that every later Start on the same
 * runner passes on, and each Start replaces Output with that run's text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PostSharp.MSBuild.Tests
{
    /// <summary>
    /// Writes a small project into a fresh directory and builds it with `dotnet msbuild` (or runs another program there).
    /// </summary>
    internal sealed class MSBuildRunner
    {
        /// <summary>
        /// For binaries in tests/PostSharp.MSBuild.Tests/bin/Debug/&lt;framework&gt;, the five ..
        /// steps lead to the folder holding tests and projects, and the parent folder's name,
        /// Debug, selects projects/PostSharp.MSBuild/bin/Debug/net8.0/PostSharp.targets.
        /// </summary>
        public static readonly string TargetsFile = Path.GetFullPath( Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..", "..", "projects", "PostSharp.MSBuild", "bin",
            new DirectoryInfo( AppContext.BaseDirectory ).Parent!.Name, "net8.0", "PostSharp.targets" ) );

        /// <summary>
        /// The first .. drops the file name and the next four climb from net8.0 to projects; the
        /// same configuration name then picks the net48 PostSharp.dll.
        /// </summary>
        public static readonly string RuntimeLibrary = Path.GetFullPath( Path.Combine( TargetsFile, "..", "..", "..", "..", "..",
            "PostSharp", "bin", new DirectoryInfo( AppContext.BaseDirectory ).Parent!.Name, "net48", "PostSharp.dll" ) );

        public static readonly string LicensingTool = Path.GetFullPath( Path.Combine( TargetsFile, "..", "..", "..", "..", "..",
            "PostSharp.Licensing", "bin", new DirectoryInfo( AppContext.BaseDirectory ).Parent!.Name, "net48", "PostSharp.Licensing.exe" ) );

        /// <summary>
        /// Kept across calls: UseNewProfile fills it, and every later Start copies it into the
        /// child's environment.
        /// </summary>
        private readonly Dictionary<string, string> environment = new Dictionary<string, string>();

        public MSBuildRunner()
        {
            this.Directory = Path.Combine( Path.GetTempPath(), "psmsb-" + Guid.NewGuid().ToString( "N" ) );
            System.IO.Directory.CreateDirectory( this.Directory );
        }

        public string Directory { get; }

        public string Output { get; private set; } = "";

        public string PathOf( string name ) => Path.Combine( this.Directory, name );

        public string Write( string name, string content )
        {
            var path = this.PathOf( name );
            // Creates any missing folders of a nested name such as tools/netcoreapp2.1 before
            // writing.
            System.IO.Directory.CreateDirectory( Path.GetDirectoryName( path )! );
            File.WriteAllText( path, content );
            return path;
        }

        /// <summary>
        /// Builds a plain project whose body (targets, items) follows the import of the targets file; returns the
        /// exit code.
        /// </summary>
        public int RunTarget( string body, string target = "Test" )
        {
            // The import comes before the body, so the body's targets can call the tasks the
            // targets file makes available.
            this.Write( "test.proj", $"<Project>\n  <Import Project=\"{TargetsFile}\" />\n{body}\n</Project>" );
            return this.Run( "msbuild test.proj -t:" + target );
        }

        /// <summary>
        /// Runs what follows on a fresh user profile (HOME is Mono's HKEY_CURRENT_USER, MONO_REGISTRY_PATH its
        /// HKEY_LOCAL_MACHINE; NuGet keeps the machine's package folder), on which the licensing tool starts the
        /// evaluation if asked; returns the tool's exit code.
        /// </summary>
        public int UseNewProfile( bool startEvaluation )
        {
            this.environment["HOME"] = System.IO.Directory.CreateDirectory( this.PathOf( "profile/home" ) ).FullName;
            this.environment["MONO_REGISTRY_PATH"] = System.IO.Directory.CreateDirectory( this.PathOf( "profile/machine" ) ).FullName;
            // A fresh HOME would move NuGet's default package folder, so the current one is pinned
            // and the packages already on the machine stay in use.
            this.environment["NUGET_PACKAGES"] = Environment.GetEnvironmentVariable( "NUGET_PACKAGES" ) ??
                                                 Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.UserProfile ), ".nuget", "packages" );

            // Without the evaluation, nothing is started and 0 is returned.
            return startEvaluation ? this.Start( "mono", $"\"{LicensingTool}\" StartEvaluation" ) : 0;
        }

        public int Run( string arguments ) => this.Start( "dotnet", arguments + " -nologo -v:n -nodeReuse:false" );

        public int Start( string fileName, string arguments )
        {
            var startInfo = new ProcessStartInfo( fileName, arguments )
            {
                WorkingDirectory = this.Directory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            startInfo.Environment["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1";
            // Together with -nodeReuse:false, this keeps any MSBuild worker node from outliving
            // the build.
            startInfo.Environment["MSBUILDDISABLENODEREUSE"] = "1";
            foreach ( var variable in this.environment )
            {
                startInfo.Environment[variable.Key] = variable.Value;
            }

            using var process = Process.Start( startInfo )!;
            // Stderr is drained in the background while stdout is read, so neither pipe can fill
            // and stall the child; stdout text comes before stderr text in Output.
            var stderr = process.StandardError.ReadToEndAsync();
            this.Output = process.StandardOutput.ReadToEnd() + stderr.Result;
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
