/*
 * Finds or extracts the compiler tool binaries and builds paths to the tool executable and its
 * deps file. Extract must run before GetToolPath or GetToolDepsPath, because it sets binDirectory,
 * which they return whenever ToolsDirectory is non-null. Extract tries three directory layouts
 * under ToolsDirectory, then the archive's own folder. Only if all fail does it run ArchiveFile
 * under a cross-process directory lock. It checks again after taking the lock, so concurrent
 * builds extract at most once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using PostSharp.Sdk.Utilities;


namespace PostSharp.Compiler.Client
{
	public sealed class BuildToolsHelper
	{
		/// <summary>
		/// Matches a path ending in a PostSharp folder followed by a three-part version folder,
		/// optionally with -preview or -rc and a trailing separator, e.g. "…/PostSharp/6.2.8/" or
		/// "…\PostSharp\6.2.8-rc".
		/// </summary>
		private static readonly Regex VersionRegex = new Regex(@"[\\/]PostSharp[\\/][0-9]+\.[0-9]+\.[0-9]+(-(preview|rc))?[\\/]?$");

		private readonly ILogger logger;
		/// <summary>
		/// Assigned only by Extract, so it stays null until Extract has run.
		/// </summary>
		private string binDirectory;

		public BuildToolsHelper(ILogger logger)
		{
			this.logger = logger;
			// The default archive sits in the parent of the folder holding the assembly that
			// defines BuildClient.
			this.ArchiveFile = Path.Combine( Path.GetDirectoryName(Path.GetDirectoryName(typeof (BuildClient).GetTypeInfo().Assembly.Location)), "PostSharp-Tools.exe");
			this.ProgramDataDirectory = PostSharp.Sdk.Utilities.FileSystemHelper.GetProgramDataDirectory();
			// Each fixed version string gets its own extraction folder under the program-data
			// directory.
			this.ToolsDirectory = Path.Combine(this.ProgramDataDirectory, "6.2.8.0");
			// 10 minutes, i.e. 600000 ms, which Extract passes to the lock as its wait limit.
			this.MutexTimeout = (int)TimeSpan.FromMinutes(10).TotalMilliseconds;
		}

		public string ArchiveFile { get; set; }
		public string ToolsDirectory { get; set; }
		/// <summary>
		/// Not set by the constructor and must be "netcoreapp2.1" or "net471"; GetToolName and
		/// GetToolDepsName throw for anything else, and Path.Combine in Extract rejects null.
		/// </summary>
		public string ToolsFramework { get; set; }
		public string ProgramDataDirectory { get; set; }
		public int MutexTimeout { get; set; }

		/// <summary>
		/// Returns true when a usable binary folder is found, otherwise the result of running the
		/// archive. Throws when ToolsDirectory or a needed ArchiveFile is blank, or when the
		/// versioned folder name disagrees.
		/// </summary>
		public bool Extract(CancellationToken cancellationToken)
		{
			if (string.IsNullOrWhiteSpace(this.ToolsDirectory))
			{
				throw new ArgumentException("The ToolDirectory property has not been specified.");
			}

			var toolDirectory = Path.GetFullPath(this.ToolsDirectory);

			// First candidate is the internal build layout, bin.Release/tools/<framework>.
			var binDirectoryInternal = Path.Combine(toolDirectory, "bin.Release", "tools", this.ToolsFramework);
			var testFileInternal = Path.Combine(binDirectoryInternal, "PostSharp.Compiler.Engine.dll");
			if (File.Exists(Path.GetFullPath(testFileInternal)))
			{
				this.logger.LogVerbose("File \"{0}\" exists, we are using internal build.", testFileInternal);
				this.binDirectory = binDirectoryInternal;
				return true;
			}

			// Second candidate is a pre-extracted layout, <tools>/<framework>.
			var binDirectoryExternal = Path.Combine(toolDirectory, this.ToolsFramework);
			var testFileExternal = Path.Combine(binDirectoryExternal, "PostSharp.Compiler.Engine.dll");
			if (File.Exists(Path.GetFullPath(testFileExternal)))
			{
				this.logger.LogVerbose("File \"{0}\" exists, we are using pre-extracted distribution.", testFileExternal);
				this.binDirectory = binDirectoryExternal;
				return true;
			}

			// binDirectory is set here before the check, so every later exit except the
			// archive-folder one leaves it at bin.Release/<framework>.
			this.binDirectory = Path.Combine(toolDirectory, "bin.Release", this.ToolsFramework);
			var testFile = Path.Combine(this.binDirectory, "PostSharp.Compiler.Engine.dll");
			if (!File.Exists(Path.GetFullPath(testFile)))
			{
				if (string.IsNullOrWhiteSpace(this.ArchiveFile))
				{
					throw new ArgumentException("The ArchivePath property has not been specified.");
				}

				var archiveDirectory = Path.GetDirectoryName(this.ArchiveFile);
				// If the archive's folder already holds the engine, that folder is used and
				// nothing is extracted.
				if (File.Exists(Path.GetFullPath(Path.Combine( archiveDirectory, "PostSharp.Compiler.Engine.dll"))))
				{
					this.logger.LogVerbose("File \"{0}\" does not exist, but the PostSharp MSBuild assembly is loaded from \"{1}\" which contains \"{2}\" as well. PostSharp is installed using NuGet but we are using pre-extracted distribution from another project.",
						testFileExternal, archiveDirectory, "PostSharp.Compiler.Engine.dll");
					this.binDirectory = archiveDirectory;
					return true;
				}

				if (VersionRegex.IsMatch(toolDirectory))
				{
					var version = Version.Parse("6.2.8.0");
					// Only the first three version parts are compared, e.g. "…/PostSharp/6.3.1"
					// throws because it lacks "6.2.8".
					if (!toolDirectory.Contains($"{version.Major}.{version.Minor}.{version.Build}"))
					{
						throw new ArgumentException(
							$"Version of PostSharp MSBuild assembly (\"{typeof(BuildClient).GetTypeInfo().Assembly.Location}\") does not match the extract directory (\"{toolDirectory}\"). Please make sure you have a single version of PostSharp specified in the project file.");
					}
				}

				// The lock name is the full tool directory and the lock lives in
				// ProgramDataDirectory, so processes extracting to the same folder wait on each
				// other up to MutexTimeout. The re-check inside catches another process having
				// finished meanwhile.
				using (new MyGlobalLockHelper(this.logger, this.ProgramDataDirectory).AcquireExclusiveAccess(cancellationToken, TimeSpan.FromMilliseconds(this.MutexTimeout), Path.GetFullPath(toolDirectory)))
				{
					if (!File.Exists(Path.GetFullPath(testFile)))
					{
						this.logger.LogMessage("File \"{0}\" does not exist, starting to extract PostSharp tools.", testFile);
						if (!Directory.Exists(toolDirectory))
						{
							this.logger.LogMessage("Output directory \"{0}\" does not exist, creating it.", toolDirectory);
							Directory.CreateDirectory(toolDirectory);
						}

						var commandLineBuilder = new CommandLineBuilder();
						commandLineBuilder.Append("-o\"{0}\"", toolDirectory);
						commandLineBuilder.Append("-y");

						// This is the last cancellation point, because the extraction run itself
						// is not given the token.
						cancellationToken.ThrowIfCancellationRequested();
						// Runs with the archive's folder as the working directory; the tool's own
						// result becomes Extract's return value.
						return ToolInvocationHelper.InvokeTool(this.logger, this.ArchiveFile, commandLineBuilder.ToString(" ", true), Path.GetDirectoryName(this.ArchiveFile));
					}

					this.logger.LogVerbose("File \"{0}\" already exists, no need to extract PostSharp tools.", testFile);

					return true;
				}
			}

			this.logger.LogVerbose("File \"{0}\" already exists, no need to extract PostSharp tools.", testFile);

			return true;
		}

		public string GetToolPath( bool usePipeServer, string targetPlatform)
		{
			var binDirectory = this.GeneratePathToToolCoreDirectory();
			return Path.Combine(binDirectory, this.GetToolName(usePipeServer, targetPlatform));
		}

		/// <summary>
		/// Returns null when the framework has no deps file (net471).
		/// </summary>
		public string GetToolDepsPath(bool usePipeServer, string targetPlatform)
		{
			var depsName = this.GetToolDepsName(usePipeServer, targetPlatform);
			if (depsName == null)
				return null;

			var binDirectory = this.GeneratePathToToolCoreDirectory();
			return Path.Combine(binDirectory, depsName);
		}

		/// <summary>
		/// Returns binDirectory, which is null unless Extract ran, when ToolsDirectory is set.
		/// Otherwise it returns the full folder of the BuildClient assembly.
		/// </summary>
		private string GeneratePathToToolCoreDirectory()
		{
			string toolDirectory;
			if (this.ToolsDirectory != null)
			{
				toolDirectory = this.binDirectory;
			}
			else
			{
				toolDirectory = Path.GetFullPath(Path.GetDirectoryName(typeof (BuildClient).GetTypeInfo().Assembly.Location));
			}

			return toolDirectory;
		}

		/// <summary>
		/// For net471, the name depends on targetPlatform (matched case-insensitively) and the
		/// pipe-server flag. For example, x64 with the pipe server gives "postsharp-x64-srv.exe",
		/// and x86 without it gives "postsharp-x86.exe". For netcoreapp2.1, targetPlatform is not
		/// read.
		/// </summary>
		private string GetToolName(bool usePipeServer, string targetPlatform)
		{
			switch (this.ToolsFramework)
			{
				case "netcoreapp2.1":
					return "PostSharp.Compiler.Hosting.CommandLine.dll";

				case "net471":
					var srv = usePipeServer ? "-srv" : "";
					string arch;
					switch (targetPlatform.ToLowerInvariant())
					{
						case "x64":
							arch = "x64";
							break;

						case "x86":
							arch = "x86";
							break;

						default:
							throw new Exception("Invalid value for property TargetPlatform: \"" + targetPlatform + "\"");
					}
					return "postsharp-" + arch + srv + ".exe";

				default:
					throw new Exception("Invalid value for property ToolsFramework: \"" + this.ToolsFramework + "\"");
			}
		}

		private string GetToolDepsName(bool usePipeServer, string targetPlatform)
		{
			switch (this.ToolsFramework)
			{
				case "netcoreapp2.1":
					return "PostSharp.Compiler.Hosting.CommandLine.deps.json";

				case "net471":
					return null;

				default:
					throw new Exception("Invalid value for property ToolsFramework: \"" + this.ToolsFramework + "\"");
			}
		}
	}

	public static class DebuggerHelper
	{
		/// <summary>
		/// Prompts to launch and attach a debugger; the token is not used.
		/// </summary>
		public static void AttachDebugger( CancellationToken cancellationToken = default)
		{
			Debugger.Launch();
		}
	}
}
