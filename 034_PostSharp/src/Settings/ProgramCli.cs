/*
 * Command-line entry point for the settings tool. Main awaits MainCoreAsync, which picks a handler
 * from the first argument; most handlers check the argument count and print usage on a mismatch.
 * Handlers return CliExitCodes values, which Main casts to int, and a UserException becomes a
 * fixed code instead. Most handlers first call InitializeTrace, which adds a log file in the temp
 * directory. A shared CancellationTokenSource is cancelled on Ctrl+C, and its token reaches only
 * the VSIX setup step.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.CompiledImages;
using PostSharp.Settings.Vsx;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Sdk.User;

namespace PostSharp.Settings
{
  static class ProgramCli
  {
      /// <summary>
      /// Cancelled by OnCancel. Its token is passed only to CliVsxProcess.RunAsync; the
      /// compiled-image operations get CancellationToken.None.
      /// </summary>
      private static readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

    /// <summary>
    /// Records the directory of this executable as the program path. MainCoreAsync calls it before
    /// dispatching any switch.
    /// </summary>
    private static void SetPostSharpPaths()
    {
      string cliProgramDirectory = Path.GetDirectoryName(typeof(ProgramCli).Assembly.Location);

      UserSettings.SetPostSharpProgramPaths(new[] { cliProgramDirectory });
    }

   
    [MainThreadPerformanceMonitor]
    static async Task<int> Main(string[] args)
    {
      ExceptionPackager.SetApplicationInfo("PostSharp.Setting", ApplicationInfo.Version);


            // Only UserException is caught here. Any other exception, such as a FormatException
            // from PrepareHashes, propagates out of Main.
            try
            {
              var cliExitCode = await MainCoreAsync(args);
              TraceUtility.TraceInformation("{0}, ExitCode: {1}", DateTime.Now, cliExitCode);

              return (int) cliExitCode;

            }
            catch (UserException e)
            {
              // The full exception goes to the trace, while the console shows only its message.
              TraceUtility.TraceError(e.ToString());
                Console.WriteLine(e.Message);
                return 10007;
            }
    }

        /// <summary>
        /// Adds a file listener whose name includes the version, so each version writes its own
        /// log. AutoFlush writes entries immediately, so they are not lost if the process ends
        /// abruptly.
        /// </summary>
        private static void InitializeTrace(string[] args)
    {
      Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(Path.GetTempPath(), $"PostSharp.Settings {ApplicationInfo.Version}.log")));
      Trace.AutoFlush = true;
      TraceUtility.Sink = new TraceSink();
      TraceUtility.TraceInformation("----- PostSharp.Settings starts at {0} ----------- ", DateTime.Now);

      if (args == null || args.Length < 1)
      {
        TraceUtility.TraceInformation("No command line arguments");
      }
      else
      {
        TraceUtility.TraceInformation("Arguments: {0}", string.Join(" ", args));
      }

      TraceUtility.TraceInformation("UiProgramPath: " + UserSettings.UiProgramPath);
      TraceUtility.TraceInformation("CliProgramPath: " + UserSettings.CliProgramPath);
    }


    static async Task<CliExitCodes> MainCoreAsync(string[] args)
    {
      // Subscribed before dispatch, so Ctrl+C during any command cancels the shared source.
      // OnCancel leaves e.Cancel false, so the process still terminates as usual.
      Console.CancelKeyPress += OnCancel;

      // With no arguments, the tool prints usage and exits with Success rather than an error code.
      if (args.Length == 0)
      {
        await DescribeUsageAsync();
        return CliExitCodes.Success;
      }
      else
      {
        SetPostSharpPaths();

        // Commands that return a plain Task (upload, reset, disable and so on) leave this value at
        // Success.
        var exitCode = CliExitCodes.Success;
        // Matching is case-insensitive, so "/SETUP" selects the same branch as "/setup". Unknown
        // switches fall through to the usage text.
        switch (args[0].ToLowerInvariant())
        {
          case "/setup":
            exitCode = await SetupAsync(args);
            break;

          case "/upload":
            await UploadAsync(args);
            break;

          case "/check-per-usage-licenses":

            await CheckPerUsageLicenses(args);
            break;

          case "/reset":
            {
              await ResetAsync(args);
            }
            break;

          case "/disable":
            await DisableAsync(args);
            break;

          case "/register-all":
            exitCode = await RegisterAllAsync(args);
            break;

          case "/prepare-type-hashes":
            await PrepareHashes(args);
            break;

          case "/unregister-all":
            exitCode = await UnregisterAllAsync(args);
            break;

          case "/installcompiledimages":
            // The current code is passed in so that the usage path returns it unchanged, which is
            // Success here.
            exitCode = await InstallCompiledImagesAsync(args, exitCode);
            break;

          case "/uninstallcompiledimages":
            exitCode = await UninstallCompiledImagesAsync(args, exitCode);
            break;
          default:
            await DescribeUsageAsync();
            break;
        }

        return exitCode;
      }
    }

        private static void OnCancel(object sender, ConsoleCancelEventArgs e)
        {
            cancellationTokenSource.Cancel();
        }

    static async Task UploadAsync(string[] args)
    {
      if (args.Length != 2)
      {
        await DescribeUsageAsync();
        return;
      }

      // args[1] is the cache directory path given in the usage text.
      new UploadManager().PerformMaintenance(args[1]);
    }

        static async Task PrepareHashes(string[] args)
        {
            // Expects the switch plus a date, a cutoff and a source directory, with an optional
            // output file name. Four or five arguments are accepted.
            if (args.Length < 4 || args.Length > 5)
            {
                await DescribeUsageAsync();
                return;
            }

            // Only the exact yyyy-MM-dd form parses; anything else throws, and Main does not catch
            // it.
            var date = DateTime.ParseExact(args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var cutoff = args[2];
            var sourceDirectory = args[3];
            // Without a fifth argument the package is written as package.psf inside the source
            // directory itself.
            var filename = args.Length == 5 ? args[4] : "package.psf";
            var outputFilePath = Path.Combine(sourceDirectory, filename);

            new UploadManager().PrepareTypeHashesForUpload(date, cutoff, sourceDirectory);


            // Every file in the source directory is offered to the package. Afterwards only the
            // usage files reported back through the out parameter are deleted.
            UploadManager.CreatePackage(Directory.GetFiles(sourceDirectory), outputFilePath , out var usageFiles, new StringBuilder());


            foreach (var item in usageFiles)
            {
                File.Delete(item);
            }
        }


        private static async Task CheckPerUsageLicenses(string[] args)
        {
            // Accepts only the bare switch; any extra argument prints usage instead of checking
            // job status.
            if (args.Length >= 2)
            {
                await DescribeUsageAsync();
                return;
            }

            PerUsageLicenseUploadCheck.CheckJobStatus(DateTime.Now);
        }

        static async Task DisableAsync( string[] args )
    {
      InitializeTrace(args);

      if (args.Length != 1)
      {
        await DescribeUsageAsync();
        return;
      }

      // Disable sets both reporting actions to No, while ResetAsync sets them back to Ask. Both
      // clear the stored email.
      UserSettings.ErrorReportingAction = ReportingAction.No;
      UserSettings.UsageReportingAction = ReportingAction.No;
      UserSettings.Email = "";
    }

    static async Task ResetAsync( string[] args )
    {
      InitializeTrace(args);

      if (args.Length != 1)
      {
        await DescribeUsageAsync();
        return;
      }

      UserSettings.ErrorReportingAction = ReportingAction.Ask;
      UserSettings.UsageReportingAction = ReportingAction.Ask;
      UserSettings.Email = "";
    }

    static async Task<CliExitCodes> RegisterAllAsync( string[] args )
    {
      InitializeTrace(args);

      if (args.Length != 2)
      {
        await DescribeUsageAsync();
        return CliExitCodes.Success;
      }

      // Register.
      return RegisterLicense(args[1], true);
    }

    /// <summary>
    /// A false result maps to CannotRegisterLicense and a SecurityException maps to
    /// InsuficientPermissions. allUsers selects registration for all users rather than the current
    /// one.
    /// </summary>
    private static CliExitCodes RegisterLicense( string licenseKey, bool allUsers )
    {
      try
      {
        if (!LicenseRegistrationHelper.RegisterLicense(licenseKey, allUsers))
        {
          Console.WriteLine("Error: cannot register license key {0}.", licenseKey);
          return CliExitCodes.CannotRegisterLicense;
        }
      }
      catch (System.Security.SecurityException)
      {
        Console.WriteLine( "Error: you do not have enough permission to register license key for all users, please restart the command with elevated privileges." );
        return CliExitCodes.InsuficientPermissions;
      }

      return CliExitCodes.Success;
    }

    static async Task<CliExitCodes> UnregisterAllAsync( string[] args )
    {
      InitializeTrace(args);

      if (args.Length != 2)
      {
        await DescribeUsageAsync();
        return CliExitCodes.Success;
      }

      try
      {
        if (!LicenseRegistrationHelper.UnregisterLicense(args[1], true, false))
        {
          Console.WriteLine("Error: cannot unregister license key {0}.", args[1]);
        }
      }
      catch (System.Security.SecurityException)
      {
        Console.WriteLine( "Error: you do not have enough permission to unregister license key for all users, please restart the command with elevated privileges.");
        return CliExitCodes.InsuficientPermissions;
      }

      return CliExitCodes.Success;
    }

    static async Task<CliExitCodes> UninstallCompiledImagesAsync(string[] args, CliExitCodes exitCode)
    {
      InitializeTrace(args);

      if (args.Length != 2)
      {
        await DescribeUsageAsync();
        return exitCode;
      }

      SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
      var manager = new CompiledImagesManager();
      // Blocks on the manager's task and casts its integer result directly to CliExitCodes.
      exitCode = (CliExitCodes)manager.UninstallCompiledImages(args[1], CancellationToken.None).GetAwaiter().GetResult();

      return exitCode;
    }

    static async Task<CliExitCodes> InstallCompiledImagesAsync(string[] args, CliExitCodes exitCode)
    {
      InitializeTrace(args);

      if (args.Length != 1 && args.Length != 2)
      {
        await DescribeUsageAsync();
        return exitCode;
      }

      CompiledImagesManager manager = new CompiledImagesManager();
      // With no path argument, the parent of the executable's directory is used. For example, an
      // executable at <root>/bin/tool.exe makes the manager scan <root>.
      if (args.Length == 1)
        exitCode = (CliExitCodes)manager.InstallCompiledImages(Path.GetDirectoryName(Path.GetDirectoryName(typeof(ProgramCli).Assembly.Location)), CancellationToken.None).GetAwaiter().GetResult();
      else
        exitCode = (CliExitCodes)manager.InstallCompiledImages(args[1], CancellationToken.None).GetAwaiter().GetResult();
      return exitCode;
    }

    static async Task<CliExitCodes> SetupAsync( string[] args)
    {
      // Steps run in order: CEIP, then license, then VSIX. A license failure returns before the
      // VSIX step runs.
      InitializeTrace(args);

      SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());

      // Parse runs outside the try block, so an exception thrown during parsing skips the wait
      // prompt in finally.
      var arguments = SetupCommandLineArguments.Parse(args);
      try
      {
        if (!arguments.IsValid)
        {
          await DescribeUsageAsync();
          return CliExitCodes.Success;
        }

        SetupCeip(arguments);
        var cliExitCode = SetupLicense(arguments);
        if (cliExitCode != CliExitCodes.Success)
        {
          return cliExitCode;
        }

        return await SetupVsixAsync(arguments);
      }
      catch (System.Security.SecurityException e)
      {
        // A SecurityException from any setup step is reported as one generic permissions error.
        TraceUtility.TraceInformation(e.ToString());
        Console.WriteLine("Error: Insufficient permissions to complete the setup. Please, start the setup as administrator");
        return CliExitCodes.InsuficientPermissions;
      }
      finally
      {
        // The key prompt appears on every path inside the try block, including invalid arguments
        // and errors, whenever the Wait option was parsed.
        if (arguments.Wait)
        {
          Console.WriteLine();
          Console.WriteLine("Press any key to continue...");
          Console.ReadKey();
        }
      }
    }

    private static async Task<CliExitCodes> SetupVsixAsync(SetupCommandLineArguments arguments)
    {
      if (arguments.Components.HasFlag(SetupComponents.Vsix))
      {
                Console.WriteLine("Detecting PostSharp Tools for Visual Studio...");

                var process = new CliVsxProcess();
                return await process.RunAsync(cancellationTokenSource.Token);
      }
      else
      {
        return CliExitCodes.Success;
      }
    }

    private static CliExitCodes SetupLicense(SetupCommandLineArguments arguments)
    {
      // LicenseAll is tested first, so if both flags are set the license is registered only for
      // all users.
      if (arguments.Components.HasFlag(SetupComponents.LicenseAll))
      {
        Console.WriteLine("Registering license {0} for all users.", arguments.LicenseString);
        return RegisterLicense(arguments.LicenseString, true);
      }
      else if (arguments.Components.HasFlag(SetupComponents.License))
      {
        Console.WriteLine("Registering license {0}.", arguments.LicenseString);
        return RegisterLicense(arguments.LicenseString, false);
      }
      else
      {
        return CliExitCodes.Success;
      }
    }

    /// <summary>
    /// A missing Ceip flag actively sets usage reporting to No rather than leaving the current
    /// setting unchanged.
    /// </summary>
    private static void SetupCeip(SetupCommandLineArguments arguments)
    {
      if (arguments.Components.HasFlag(SetupComponents.Ceip))
      {
        Console.WriteLine("Enabling CEIP");
        UserSettings.UsageReportingAction = ReportingAction.Yes;
      }
      else
      {
        Console.WriteLine("Disabling CEIP");
        UserSettings.UsageReportingAction = ReportingAction.No;
      }
    }

    /// <summary>
    /// Prints the full raw command line before the usage list, including when no arguments were
    /// given. It returns a completed task so that callers can await it like the other handlers.
    /// </summary>
    private static Task DescribeUsageAsync()
    {
      TraceUtility.TraceInformation("Describing usage");
      Console.WriteLine("Invalid command line: " + Environment.CommandLine);
      Console.WriteLine("Usage: ");
      Console.WriteLine("  PostSharp.Settings.exe /upload <cache-dir-path>");
      Console.WriteLine("  PostSharp.Settings.exe /reset");
      Console.WriteLine("  PostSharp.Settings.exe /disable");
      Console.WriteLine("  PostSharp.Settings.exe /setup [[/license <license>] | [/license-all <license>]] [/ceip]");
      Console.WriteLine("  PostSharp.Settings.exe /register-all <license>");
      Console.WriteLine("  PostSharp.Settings.exe /unregister-all <license>");
      Console.WriteLine("  PostSharp.Settings.exe /installcompiledimages <path>");
      Console.WriteLine("  PostSharp.Settings.exe /uninstallcompiledimages <version>");
      Console.WriteLine("  PostSharp.Settings.exe /check-per-usage-licenses");
      Console.WriteLine("  PostSharp.Settings.exe /prepare-type-hashes yyyy-MM-dd sourceDirectory targetDirectory [outputFileName]");
      
      
        return Task.CompletedTask;
    }
  }
}
