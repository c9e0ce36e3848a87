/*
 * Configures a build client to post-process the assembly the C# compiler has just produced. Create
 * derives paths from the response-file data, fills the client's properties, merges settings from
 * the configuration files, and returns null if any file is invalid. Run then moves everything in
 * the compiler output directory into a "Before-PostSharp" folder under the temporary output
 * directory. The moved assembly becomes the client's input, while the "Output" property still
 * names the original output path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace PostSharp.Compiler.Hosting.NetCoreCli
{
    class PostSharpCompiler
    {
        Client.BuildClient buildClient;
        /// <summary>
        /// The directory and file name are split from the response file's --out value; the
        /// directory is the one emptied by MoveSourceFiles.
        /// </summary>
        string compilerOutputDirectory;
        string assemblyFileName;
        string beforePostSharpDirectory;

        public bool AttachCli { get; private set; }
        public bool BuildDisabled { get; private set; }
        public string TargetFrameworkMoniker { get; private set; }

        PostSharpCompiler() { }

        public static PostSharpCompiler Create(string projectDirectory, RspData rspData)
        {
            var program = new PostSharpCompiler();

            program.compilerOutputDirectory = Path.GetDirectoryName(rspData.Output);
            program.assemblyFileName = Path.GetFileName(rspData.Output);
            // For example, a temporary output directory of "obj/Debug" gives
            // "obj/Debug/Before-PostSharp".
            program.beforePostSharpDirectory = Path.Combine(rspData.TemporaryOutputDirectory, "Before-PostSharp");

            var logger = new ConsoleLogAdapter();
            program.buildClient = new Client.BuildClient(logger);

            // The tool archive is located two directories above this assembly's folder, under
            // "tools".
            program.buildClient.ArchiveFile = Path.Combine(
                Path.GetDirectoryName(typeof(CliProgram).Assembly.Location), "..", "..", "tools",
                "PostSharp-Tools.exe");
            program.buildClient.TargetPlatform = GetPostSharpTargetPlatform(rspData.Platform);
            program.buildClient.DisableSystemBindingPolicies = true;
            // This is where the assembly will be after MoveSourceFiles, so Run must move the files
            // before Execute.
            program.buildClient.InputAssembly = Path.Combine(program.beforePostSharpDirectory, program.assemblyFileName);

            program.buildClient.Properties.Add("Output", rspData.Output);
            program.buildClient.Properties.Add("Configuration", rspData.Configuration);
            program.buildClient.Properties.Add("ResolvedReferences", ConcatenatePaths(rspData.ResolvedReferences));
            program.buildClient.Properties.Add("NativeFrameworkMoniker", ".NETFramework,v4.6");
            program.buildClient.Properties.Add("TargetFrameworkMoniker", rspData.TargetFrameworkMoniker);
            program.buildClient.Properties.Add("ReferenceDirectory", projectDirectory);
            program.buildClient.Properties.Add("Language", "C#");

            // The search order is the before-PostSharp folder first, then plug-in paths from the
            // references, then SearchPath entries that the config loader appends.
            var searchPaths = new List<string> { program.beforePostSharpDirectory };

            var plugInsHelper = new Client.PlugInsHelper();
            searchPaths.AddRange(plugInsHelper.GetPlugInSearchPaths(rspData.ResolvedReferences));

            bool verbose;
            bool attachDebugger;

            var disabledFrameworks = new HashSet<string>();

            if (!PostSharpCompilerConfigLoader.TryLoad(projectDirectory, program.compilerOutputDirectory, program.buildClient, searchPaths, disabledFrameworks, out verbose, out attachDebugger))
                return null;

            program.AttachCli = attachDebugger;

            logger.IsVerbose = verbose;

            // Added only after loading, so that SearchPath values from the configuration files are
            // included.
            program.buildClient.Properties.Add("SearchPath", ConcatenatePaths(searchPaths));

            // The framework must match a /DisabledFramework: value exactly, because the HashSet
            // uses the default case-sensitive comparer.
            program.BuildDisabled = disabledFrameworks.Contains(rspData.TargetFrameworkMoniker);
            program.TargetFrameworkMoniker = rspData.TargetFrameworkMoniker;

            return program;
        }

        public int Run(CancellationToken cancellationToken)
        {
            MoveSourceFiles(cancellationToken);

            // A failed Execute that left ExitCode at 0 is turned into 1, so a failure is never
            // reported as success.
            if (!buildClient.Execute(cancellationToken) && buildClient.ExitCode == 0)
                return 1;

            return buildClient.ExitCode;
        }

        /// <summary>
        /// Throws if cancellation was already requested, before any file is touched.
        /// </summary>
        void MoveSourceFiles(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Directory.CreateDirectory(beforePostSharpDirectory);

            // Recreates the subdirectory tree by text replacement. For example, "bin/Debug/ref"
            // with output "bin/Debug" becomes "obj/Debug/Before-PostSharp/ref".
            foreach (var directory in Directory.GetDirectories(compilerOutputDirectory, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(directory.Replace(compilerOutputDirectory, beforePostSharpDirectory));
            }

            foreach (var file in Directory.GetFiles(compilerOutputDirectory, "*.*", SearchOption.AllDirectories))
            {
                var destination = file.Replace(compilerOutputDirectory, beforePostSharpDirectory);
                // An existing destination is deleted first, because File.Move refuses to overwrite
                // a file.
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }

                File.Move(file, destination);
            }
        }

        static string GetPostSharpTargetPlatform(string netCoreCliPlatform)
        {
            // Only the exact, case-sensitive "x64" selects 64-bit; any other value, including
            // null, gives "4.0-x86".
            if (string.Equals(netCoreCliPlatform, "x64", StringComparison.Ordinal))
                return "4.0-x64";
            else
                return "4.0-x86";
        }

        static string ConcatenatePaths(IEnumerable<string> paths)
        {
            // Every path is followed by ';', so ["a", "b"] gives "a;b;" and an empty sequence
            // gives "".
            return paths.Aggregate(new StringBuilder(), (builder, s) => builder.Append(s).Append(";")).ToString();
        }
    }
}
