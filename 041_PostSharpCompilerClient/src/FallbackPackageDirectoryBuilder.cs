/*
 * Restores the NuGet packages that the compiler lists in dependencies.xml in its tools directory,
 * by generating a small SDK-style project in a per-framework directory under the build client's
 * program data directory and running "dotnet restore" on it. Build picks a restore framework from
 * the target framework and honours environment switches. It checks a touch file named after the
 * assembly version, takes a lock, checks the touch file again, and pins an SDK through global.json
 * before restoring. Unless fallback is disabled, packages go to a fallback store through
 * NUGET_PACKAGES. Success writes the touch file, so later builds skip the restore until
 * dependencies.xml is newer.
 */
using Microsoft.Build.Utilities;
using NuGet.Frameworks;
using NuGet.Versioning;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace PostSharp.Compiler.Client
{
  public class FallbackPackageDirectoryBuilder
  {
    private readonly BuildClient buildClient;

    // see https://regex101.com/r/iCfpQt/2
    private static readonly Regex ListSdksLineRegex = new Regex(@"^(?<version>[^ ]*) \[[^\]]*\]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public FallbackPackageDirectoryBuilder(BuildClient buildClient)
    {
      this.buildClient = buildClient;
    }

    public string GetFallbackPackageDirectoryPath()
    {
      return Path.Combine(Path.GetFullPath(this.buildClient.ProgramDataDirectory), "NuGetFallback");
    }

    /// <summary>
    /// Only the package store can be redirected this way; the restore directory in Build still
    /// comes from GetFallbackPackageDirectoryPath. A non-empty variable is returned exactly as
    /// given.
    /// </summary>
    public string GetFallbackPackageStoreDirectoryPath()
    {
      // this is an escape-hatch, in case the overridden location is too long for some reason
      // see: https://github.com/dotnet/docs/issues/7258
      var shortendFallbackDirectory = Environment.GetEnvironmentVariable("POSTSHARPHOST_DEPS_FALLBACK_DIR");

      if (string.IsNullOrEmpty(shortendFallbackDirectory))
      {
        return GetFallbackPackageDirectoryPath();
      }
      else
      {
        return shortendFallbackDirectory;
      }
    }

    /// <summary>
    /// Returns true when dependencies are up to date or were just restored. It returns false with
    /// hadBuildError false when restore is skipped by the switch or dependencies.xml is missing,
    /// and false with hadBuildError true when the restore command fails.
    /// </summary>
    public bool Build(string dotnetTool, string compilerToolsDirectory, NuGetFramework targetFramework, CancellationToken cancellationToken, out bool hadBuildError)
    {
      var restoreFramework = this.DetermineRestoreFramework(targetFramework);

      var postSharpVersion = GetType().Assembly.GetName().Version;
      var compilerDependencyXmlFile = Path.Combine(compilerToolsDirectory, "dependencies.xml");

      // The "== true" makes an unset variable count as enabled; the comparison ignores case, so
      // "Disabled" from the error message below also matches.
      if (Environment.GetEnvironmentVariable("POSTSHARPHOST_DEPS_RESTORE")?.Equals("disabled", StringComparison.InvariantCultureIgnoreCase) == true)
      {
        buildClient.Logger.LogWarning($@"Compiler dependencies restore is disabled. The build may fail if packages are not in the global package cache (see ""{compilerDependencyXmlFile}"" for a list of dependencies).");

        hadBuildError = false;
        return false;
      }
      
      bool isFallbackDisabled = false;
      if (Environment.GetEnvironmentVariable("POSTSHARPHOST_DEPS_FALLBACK")?.Equals("disabled", StringComparison.InvariantCultureIgnoreCase) == true)
      {
        isFallbackDisabled = true;
        buildClient.Logger.LogMessage("Compiler dependencies fallback directory is disabled. Compiler dependencies will be restored into the global package cache. The build may fail if the global package cache was cleaned after restore.");
      }

      // The folder is a dot followed by the short framework name, e.g. ".netcoreapp3.0" for
      // .NETCoreApp 3.0, so each restore framework gets its own project, touch file and
      // global.json.
      var compilerDependenciesRestoreDirectory = Path.Combine(GetFallbackPackageDirectoryPath(), "." + restoreFramework.GetShortFolderName());
      var globalJsonFile = Path.Combine(compilerDependenciesRestoreDirectory, "global.json");
      // Naming the touch file after the assembly version forces a fresh restore whenever a
      // different version runs, even if dependencies.xml is older than an existing touch file.
      var touchFile = Path.Combine(compilerDependenciesRestoreDirectory, $"{postSharpVersion}.touch");
      var dependenciesProjectFile = Path.Combine(compilerDependenciesRestoreDirectory, $"{postSharpVersion}.dependencies.proj");
      var compilerDependenciesFallbackPackageStoreDirectory = isFallbackDisabled ? null : GetFallbackPackageStoreDirectoryPath();

      buildClient.Logger.LogDiagnosticMessage($"Compiler restore global.json: {globalJsonFile} (exists: {File.Exists(globalJsonFile)}");
      buildClient.Logger.LogDiagnosticMessage($"Compiler restore touch: {touchFile} (exists: {File.Exists(touchFile)}");
      buildClient.Logger.LogDiagnosticMessage($"Compiler restore dependencies.proj: {dependenciesProjectFile} (exists: {File.Exists(dependenciesProjectFile)}");
      buildClient.Logger.LogDiagnosticMessage($"Compiler dependencies fallback package store directory: {compilerDependenciesFallbackPackageStoreDirectory}");

      if (!File.Exists(compilerDependencyXmlFile))
      {
        buildClient.Logger.LogRecoverableError("Compiler's dependencies.xml does not exist in tools directory.");
        hadBuildError = false;
        return false;
      }
      else if (File.Exists(touchFile) && File.GetLastWriteTime(touchFile) > File.GetLastWriteTime(compilerDependencyXmlFile))
      {
        buildClient.Logger.LogMessage("Compiler dependencies restore is up-to-date.");
        hadBuildError = false;
        return true;
      }

      bool result;

      // The lock helper is given the restore directory and a timeout of buildClient.MutexTimeout
      // milliseconds, and it honours the same cancellation token as the restore.
      using (var mutex = new MyGlobalLockHelper(buildClient.Logger, compilerDependenciesRestoreDirectory).AcquireExclusiveAccess(cancellationToken, TimeSpan.FromMilliseconds(buildClient.MutexTimeout)))
      {

        // It may happen that another process has finished while we were waiting for the lock.
        if (File.Exists(touchFile) && File.GetLastWriteTime(touchFile) > File.GetLastWriteTime(compilerDependencyXmlFile))
        {
          buildClient.Logger.LogMessage("Compiler dependencies restore is up-to-date.");
          hadBuildError = false;
          return true;
        }

        buildClient.Logger.LogMessage("Preparing to restore compiler dependencies...");

        // The store path is null only when fallback is disabled.
        if (compilerDependenciesFallbackPackageStoreDirectory != null)
        {
          Directory.CreateDirectory(compilerDependenciesFallbackPackageStoreDirectory);
        }

        Directory.CreateDirectory(compilerDependenciesRestoreDirectory);

        // When no SDK qualifies, no global.json is written here, and any file left from an earlier
        // run is kept.
        var sdkVersion = this.DetectSdkVersion(dotnetTool, compilerDependenciesRestoreDirectory, restoreFramework);
        if (sdkVersion != null)
        {
          buildClient.Logger.LogMessage($"Using sdk version \"{sdkVersion}\"...");

          // For SDK 3.1.100 this writes { "sdk" : { "version" : "3.1.100" } }.
          File.WriteAllText(globalJsonFile, @"{ ""sdk"" : { ""version"" : """ + sdkVersion.ToFullString() + @""" } }");
        }

        var dependencies = XDocument.Load(compilerDependencyXmlFile);

        // Each Dependency element under the root becomes one PackageReference and must carry Id
        // and Version attributes, since .Value is read from both. The implicit NuGet fallback
        // folder is disabled in the project.
        new XDocument(
          new XElement("Project", new XAttribute("Sdk", "Microsoft.NET.Sdk"),
            new XElement("PropertyGroup",
              new XElement("TargetFramework", restoreFramework.GetShortFolderName()),
              new XElement("DisableImplicitNuGetFallbackFolder", "True")
            ),
            new XElement("ItemGroup",
              dependencies.Root.Elements("Dependency").Select(dependency => new XElement("PackageReference",
                                        new XAttribute("Include", dependency.Attribute("Id").Value),
                                        new XAttribute("Version", dependency.Attribute("Version").Value))).ToArray()
            )
          )
        ).Save(dependenciesProjectFile, SaveOptions.None);

        buildClient.Logger.LogMessage("Restoring compiler dependencies (this is a one-time operation, it may take a while)...");

        if (!isFallbackDisabled)
        {
          // With --no-cache and NUGET_PACKAGES set to the store directory, the packages are placed
          // in the fallback store rather than the default package folder.
          result = ToolInvocationHelper.InvokeTool(
                          buildClient.Logger,
                          dotnetTool,
                          "restore --no-cache \"" + dependenciesProjectFile + "\"",
                          compilerDependenciesRestoreDirectory,
                          cancellationToken,
                          ("NUGET_PACKAGES", compilerDependenciesFallbackPackageStoreDirectory));
        }
        else
        {
          result = ToolInvocationHelper.InvokeTool(
                          buildClient.Logger,
                          dotnetTool,
                          "restore \"" + dependenciesProjectFile + "\"",
                          compilerDependenciesRestoreDirectory,
                          cancellationToken);

        }

        if (result)
        {
          // The empty touch file gets the current time as its write time, which makes it newer
          // than dependencies.xml for the checks above.
          File.WriteAllText(touchFile, "");
          buildClient.Logger.LogMessage("Compiler depedencies restored successfully.");
          hadBuildError = false;
          return true;
        }

        buildClient.Logger.LogError("Restore of compiler dependencies failed. To disable compiler deps restore use POSTSHARPHOST_DEPS_RESTORE=Disabled environment variable.");
        hadBuildError = true;
        return false;
      }
    }

    /// <summary>
    /// Maps the target framework to the one restored for. .NETStandard below 2.1 and .NETFramework
    /// below 4.8 map to BuildClient.CompilerNetCoreTargetFramework, and higher versions of either
    /// map to netcoreapp3.0. .NETCoreApp is raised to the compiler's version when lower and kept
    /// otherwise. Any other framework gets the compiler's default; e.g. net48 gives netcoreapp3.0.
    /// </summary>
    private NuGetFramework DetermineRestoreFramework(NuGetFramework targetFramework)
    {
      if (targetFramework.Framework == ".NETStandard")
      {
        if (targetFramework.Version < new Version(2, 1))
        {
          return BuildClient.CompilerNetCoreTargetFramework;
        }
        else
        {
          return new NuGetFramework(".NETCoreApp", new Version(3, 0, 0, 0));
        }
      }

      if (targetFramework.Framework == ".NETCoreApp")
      {
        if (targetFramework.Version < BuildClient.CompilerNetCoreTargetFramework.Version)
        {
          return BuildClient.CompilerNetCoreTargetFramework;
        }
        else
        {
          return targetFramework;
        }
      }

      if (targetFramework.Framework == ".NETFramework")
      {
        if (targetFramework.Version < new Version(4, 8))
        {
          return BuildClient.CompilerNetCoreTargetFramework;
        }
        else
        {
          return new NuGetFramework(".NETCoreApp", new Version(3, 0, 0, 0));
        }
      }

      return BuildClient.CompilerNetCoreTargetFramework;
    }

    /// <summary>
    /// Runs "dotnet --list-sdks" in the restore directory and ignores its exit code. It picks the
    /// highest stable SDK strictly above the framework version, else the highest prerelease above
    /// it, else null. E.g. for 3.0 with SDKs 2.2.402, 3.0.100 and 3.1.100-preview1, 3.0.100 wins
    /// over the prerelease.
    /// </summary>
    private NuGetVersion DetectSdkVersion(string dotnetTool, string compilerDependenciesRestoreDirectory, NuGetFramework restoreFramework)
    {
      ToolInvocationHelper.InvokeTool(
        buildClient.Logger,
        dotnetTool,
        "--list-sdks",
        compilerDependenciesRestoreDirectory,
        out int _,
        out var stdOut);

      var availableVersions = stdOut
          // Split to lines
          .Split('\n', '\r')
          // Take the version
          .Select(line => ListSdksLineRegex.Match(line)?.Groups["version"]?.Value)
          // Remove line that couldn't be parsed
          .Where(x => !string.IsNullOrWhiteSpace(x))
          // Convert to a NuGet version, prefer that over System.Version which doesn't handle versions like 1.2.3-pre
          .Select(x => NuGetVersion.Parse(x))
          // Remove versions that couldn't be parsed
          .Where(x => x != null)
          .ToArray();

      // Linear scan for the maximum; an empty sequence returns null, which drives the fallbacks
      // below.
      static NuGetVersion GetBestVersion(System.Collections.Generic.IEnumerable<NuGetVersion> versions)
      {
        NuGetVersion bestFoundSoFar = null;
        foreach (var version in versions)
        {
          // set baseline
          if (bestFoundSoFar == null)
          {
            bestFoundSoFar = version;
            continue;
          }

          // find better
          if (bestFoundSoFar < version)
          {
            bestFoundSoFar = version;
          }
        }

        return bestFoundSoFar;
      }

      var minVersion = new NuGetVersion(restoreFramework.Version);

      // First check if there is a non-preview version higher than our base - These are nicer to restore
      var maybeResult = GetBestVersion(availableVersions.Where(x => x > minVersion && !x.IsPrerelease));

      if (maybeResult != null)
      {
        return maybeResult;
      }

      // There was not a non-preview version, search for a preview version that is higher than our base
      var maybeResult2 = GetBestVersion(availableVersions.Where(x => x > minVersion));

      if (maybeResult2 != null)
      {
        return maybeResult2;
      }

      // Null leads Build to skip writing global.json.
      return null;
    }
  }
}
