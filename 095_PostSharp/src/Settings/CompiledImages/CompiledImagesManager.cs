/*
 * Installs and removes a fixed set of assemblies, both in the .NET global assembly cache and as
 * ngen native images, for the version of the running library, and records each installed version
 * in CompiledImagesRegistry. Both public operations first check for administrator rights. Without
 * them, they relaunch a CLI program elevated with a matching switch and pass its exit code back as
 * a CompiledImagesManagerExitCode. With them, a per-user named kernel object keeps two runs apart.
 * Install records the version, adds Gac-flagged files through the Fusion COM cache and then starts
 * ngen through cmd for Zap-flagged ones. Uninstall removes only the files that no other recorded
 * version lists, in the reverse order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Sdk;
using PostSharp.Sdk.User;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Settings.Utilities;
using PostSharp.Aspects;

namespace PostSharp.Settings.CompiledImages
{
  [Synchronized]
  [NotifyPropertyChanged]
  public sealed class CompiledImagesManager
  {
    /// <summary>
    /// File names, relative to the install folder, with their flags: Gac marks files added to the
    /// global assembly cache, and Zap marks files also compiled by ngen. Only the engine and the
    /// framework hosting entries carry Zap.
    /// </summary>
    private static readonly IReadOnlyCollection<Tuple<string, CompiledAssemblyOptions>> assembliesToInstall = new Tuple<string, CompiledAssemblyOptions>[]
    {
      CreateCompiledAssemblyInfo( "postsharp.dll", CompiledAssemblyOptions.Gac ),
      CreateCompiledAssemblyInfo( "postsharp.compiler.common.dll", CompiledAssemblyOptions.Gac ),
      CreateCompiledAssemblyInfo( "postsharp.compiler.engine.dll", CompiledAssemblyOptions.Gac | CompiledAssemblyOptions.Zap ),
      CreateCompiledAssemblyInfo( "postsharp.compiler.settings.dll", CompiledAssemblyOptions.Gac ),
      CreateCompiledAssemblyInfo( "postsharp.compiler.hosting.dll", CompiledAssemblyOptions.Gac ),
      CreateCompiledAssemblyInfo( "postsharp.compiler.hosting.netframework.dll", CompiledAssemblyOptions.Gac | CompiledAssemblyOptions.Zap ),
      CreateCompiledAssemblyInfo( "postsharp.compiler.hosting.netframework.interop.dll", CompiledAssemblyOptions.Gac ),
      CreateCompiledAssemblyInfo( "postsharp.compiler.platform.netframework.dll", CompiledAssemblyOptions.Gac )
    };

    /// <summary>
    /// Takes the first three components of the assembly version, so the revision is dropped. The
    /// result keys the registry entry and appears in the messages and the ngen window title.
    /// </summary>
    private static readonly string currentVersion = typeof( Aspect ).Assembly.GetName().Version.ToString( 3 );

    public CompiledImagesManager()
    {
      // Fills InstalledVersions at once, so the property is not null after construction.
      this.Refresh();
    }

    /// <summary>
    /// Creates an entry of the list of assemblies to be installed.
    /// </summary>
    private static Tuple<string, CompiledAssemblyOptions> CreateCompiledAssemblyInfo(
      string assemblyName,
      CompiledAssemblyOptions options = CompiledAssemblyOptions.Gac)
    {
      return new Tuple<string, CompiledAssemblyOptions>(assemblyName, options);
    }

    /// <summary>
    /// Gets the installed compiled images versions.
    /// </summary>
    [Child]
    public ImmutableList<string> InstalledVersions { get; private set; }

    /// <summary>
    /// Re-evaluates the installed versions.
    /// </summary>
    public void Refresh()
    {
      // Assigns a new immutable list rather than changing the old one, so code still holding the
      // previous list is unaffected.
      this.InstalledVersions = ImmutableList.ToImmutableList<string>(CompiledImagesRegistry.GetCompiledImageVersions());
    }

    /// <summary>
    /// The path is the folder holding the files in assembliesToInstall. The result is an exit code,
    /// which the elevated child process also returns for the same call.
    /// </summary>
    public async Task<CompiledImagesManagerExitCode> InstallCompiledImages(
      string path,
      CancellationToken cancellationToken )
    {
      Console.WriteLine( "Installing compiled images for PostSharp {0}.", CompiledImagesManager.currentVersion );

      // If the running assembly was itself loaded from the GAC, the method returns
      // AlreadyInstalled before any elevation or file access.
      if ( typeof( Aspect ).Assembly.GlobalAssemblyCache )
      {
        TraceUtility.TraceError( "Already in GAC" );
        return CompiledImagesManagerExitCode.AlreadyInstalled;
      }

      try
      {
        // When not elevated, the work is delegated to an elevated copy of the CLI program, and
        // this process only waits for it.
        if ( !PrivilegesHelpers.IsUserAnAdmin() )
        {
          Process process;
          try
          {
            // Quotes are stripped from the path so that it stays one quoted argument. A null path
            // yields an empty quoted argument.
            process = UserSettings.StartCliProgram( "/InstallCompiledImages \"" + path?.Replace( "\"", string.Empty ) + "\"", true, false, false );
          }
          catch ( Exception exception )
          {
            TraceUtility.TraceError( exception.ToString() );
            // This UserException, like the one below, is raised inside the outer try, so the outer
            // catch traces it and turns it into OtherError rather than letting it escape.
            throw new UserException( "Could not install compiled images: " + exception.Message, exception );
          }

          if ( process == null )
          {
            throw new UserException( "Cannot start PostSharp.Settings.exe with elevated privileges." );
          }

          await process.WaitForExitAsync( cancellationToken );
          // The child writes the same enum as its exit code, so the cast carries its result back
          // unchanged.
          return (CompiledImagesManagerExitCode) process.ExitCode;
        }

        string semaphoreName = CompiledImagesManager.GetSemaphoreName();
        // The named semaphore has an initial and maximum count of one and a per-user name, so it
        // is shared across processes of the same user.
        using ( Semaphore semaphore = new Semaphore( 1, 1, semaphoreName ) )
        {
          // CreateFromPath runs for each file before the lock is taken. Any exception here, such
          // as a null path in Path.Combine, ends up as OtherError.
          IReadOnlyList<CompiledAssembly> assemblies = CompiledImagesManager.assembliesToInstall
            .Select( a => CompiledAssembly.CreateFromPath( Path.Combine( path, a.Item1 ), a.Item2 ) )
            .ToList();

          // A zero timeout polls without blocking. If another process holds the lock, the method
          // returns ProcessAlreadyRunning at once.
          if ( !semaphore.WaitOne( 0 ) )
          {
            TraceUtility.TraceError( "ProcessAlreadyRunning" );
            return CompiledImagesManagerExitCode.ProcessAlreadyRunning;
          }

          try
          {
            // The steps run in a fixed order: the version is recorded with its assembly list, then
            // Gac-flagged files are installed, then ngen is started for Zap-flagged names.
            CompiledImagesRegistry.AddCompiledImageVersion( CompiledImagesManager.currentVersion, assemblies );
            CompiledImagesManager.InstallInGac( assemblies.Where( a => (a.Options & CompiledAssemblyOptions.Gac) != 0 ) );
            // The task returned by CompileImages is not awaited, so cmd keeps running after this
            // method returns, as the message below says.
            CompiledImagesManager.CompileImages( assemblies.Where( a => (a.Options & CompiledAssemblyOptions.Zap) != 0 ).Select( a => a.Name ), cancellationToken );
            LicenseRegistrationHelper.ClosePostSharpProcesses();
            Console.WriteLine( "The compilation continues in the background." );
            return CompiledImagesManagerExitCode.Success;
          }
          finally
          {
            // Released in finally, so a failed install still lets later runs acquire the
            // semaphore.
            semaphore.Release();
          }
        }
      }
      catch ( Exception exception )
      {
        TraceUtility.TraceError( exception.ToString() );
        return CompiledImagesManagerExitCode.OtherError;
      }
    }

    private static string GetSemaphoreName()
    {
      return WindowsIdentity.GetCurrent().Name.Replace('\\', '_') + "_PostSharpCompiledImages";
    }

    /// <summary>
    /// Gets a set of assembly names that are referenced at least once by any version other than <paramref name="ignoredVersion" />.
    /// </summary>
    private static HashSet<string> GetAssemblyReferenceCount(string ignoredVersion)
    {
      // Names are compared ignoring case, so "A.dll" and "a.dll" count as the same entry.
      HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (string str in CompiledImagesRegistry.GetCompiledImageVersions())
      {
        // The version being removed is skipped, so only the other versions' references count.
        if (!(str == ignoredVersion))
        {
          foreach (CompiledAssembly compiledAssembly in CompiledImagesRegistry.GetCompiledImageAssemblyNames(str))
          {
            hashSet.Add(compiledAssembly.Name);
          }
        }
      }
      // Holds membership only, with no counts: a name is present if at least one other version
      // lists it.
      return hashSet;
    }

    public async Task<CompiledImagesManagerExitCode> UninstallCompiledImages(
      string version,
      CancellationToken cancellationToken )
    {
      Console.WriteLine( "Uninstalling compiled images for PostSharp {0}.", version );

      if ( !PrivilegesHelpers.IsUserAnAdmin() )
      {
        Process process;
        try
        {
          // The version is appended unquoted, unlike the install path.
          process = UserSettings.StartCliProgram( "/UnInstallCompiledImages " + version, true, false, true );
        }
        catch ( Exception exception )
        {
          Console.WriteLine( exception );
          // Unlike install, this path has no outer catch, so launch failures and the UserException
          // below reach the caller.
          throw;
        }

        if ( process == null )
        {
          throw new UserException( "Cannot start PostSharp.Settings.exe with elevated privileges." );
        }

        await process.WaitForExitAsync( cancellationToken );
        return (CompiledImagesManagerExitCode) process.ExitCode;
      }

      string semaphoreName = CompiledImagesManager.GetSemaphoreName();
      // Uses the same per-user name as install. WaitOne with a zero timeout polls without blocking
      // and returns ProcessAlreadyRunning when it fails.
      using ( Mutex mutex = new Mutex( true, semaphoreName ) )
      {
        if ( !mutex.WaitOne( 0 ) )
        {
          return CompiledImagesManagerExitCode.ProcessAlreadyRunning;
        }

        try
        {
          HashSet<string> referencedAssemblies = CompiledImagesManager.GetAssemblyReferenceCount( version );
          // Keeps only the files unique to this version. For example, if versions A and B both
          // list x.dll and removing A, x.dll stays and only A's other files are removed.
          List<CompiledAssembly> assemblies = CompiledImagesRegistry.GetCompiledImageAssemblyNames( version )
            .Where( n => !referencedAssemblies.Contains( n.Name ) )
            .ToList();

          if ( !assemblies.Any() )
          {
            // Returns before the ngen, GAC and registry steps run.
            return CompiledImagesManagerExitCode.Success;
          }

          LicenseRegistrationHelper.ClosePostSharpProcesses();

          // Native images are removed first and waited for, in a hidden window. The null options
          // render as empty text in the command line.
          await CompiledImagesManager.RunNgen( "uninstall", assemblies.Where( a => (a.Options & CompiledAssemblyOptions.Zap) != 0 ).Select( a => a.Name ), null,
                                               "Removing Native Images for PostSharp " + version, ProcessWindowStyle.Hidden, false, cancellationToken );

          foreach ( CompiledAssembly assembly in assemblies.Where( a => (a.Options & CompiledAssemblyOptions.Gac) != 0 ) )
          {
            // The returned AssemblyCacheUninstallStatus is not checked, so a file still in use
            // does not stop the loop.
            CompiledImagesManager.FusionHelper.RemoveAssemblyFromCache( assembly.Name );
          }

          // The registry entry is removed only after every earlier step succeeded. An exception
          // before this point leaves the version recorded and returns OtherError.
          CompiledImagesRegistry.RemoveCompiledImageVersion( version );
          return CompiledImagesManagerExitCode.Success;
        }
        catch ( Exception exception )
        {
          TraceUtility.TraceError( exception.ToString() );
          return CompiledImagesManagerExitCode.OtherError;
        }
      }
    }

    /// <summary>
    /// Compiles assemblies into native images.
    /// </summary>
    /// <param name="assemblyNames">Names of the assemblies to compile.</param>
    private static Task CompileImages( IEnumerable<string> assemblyNames, CancellationToken cancellationToken )
    {
      string options = "";
      // Install uses a minimized style, which RunNgen also turns into CreateNoWindow.
      return CompiledImagesManager.RunNgen( "install", assemblyNames, options, "Compiling Native Images for PostSharp " + CompiledImagesManager.currentVersion, ProcessWindowStyle.Minimized, true, cancellationToken );
    }

    /// <summary>
    /// Builds a single cmd /C command line that sets the window title and then runs ngen for each
    /// assembly, once with the 32-bit tool and, on a 64-bit OS, once more with the 64-bit tool.
    /// </summary>
    private static Task RunNgen( string command, IEnumerable<string> assemblyNames, string options, string title, ProcessWindowStyle windowStyle, bool pause, CancellationToken cancellationToken )
    {
      string frameworkPath;
      string frameworkX64Path;
      // Both framework folders are derived from the current runtime folder by swapping "Framework"
      // and "Framework64". For example, a 32-bit process in ...\Framework\<ver>\ also targets
      // ...\Framework64\<ver>\.
      if ( Environment.Is64BitProcess )
      {
        frameworkX64Path = RuntimeEnvironment.GetRuntimeDirectory();
        frameworkPath = frameworkX64Path.Replace( "Framework64", "Framework" );
      }
      else
      {
        frameworkPath = RuntimeEnvironment.GetRuntimeDirectory();
        frameworkX64Path = frameworkPath.Replace( "Framework", "Framework64" );
      }
      string ngen32Path = Path.Combine(frameworkPath, "ngen.exe");
      string ngen64Path = null;
      // ngen64Path stays null on a 32-bit OS, which skips the second call per assembly below.
      if ( Environment.Is64BitOperatingSystem )
      {
        ngen64Path = Path.Combine(frameworkX64Path, "ngen.exe");
      }
      // The title is cleaned of cmd metacharacters so that it cannot end the title command and
      // start another.
      StringBuilder arguments = new StringBuilder("/C title " + RemoveCommandSeparators(title));
      foreach ( string assemblyName in assemblyNames )
      {
        string safeAssemblyName = RemoveCommandSeparators(assemblyName);
        // Each call is joined with " & ", which cmd runs in sequence whether or not an earlier
        // call failed. Two assemblies on a 64-bit OS give four ngen calls.
        arguments.AppendFormat(" & {0} {1} \"{2}\" /nologo {3} ", ngen32Path, command, safeAssemblyName, options);
        if ( ngen64Path != null )
        {
          arguments.AppendFormat(" & {0} {1} \"{2}\" /nologo {3} ", ngen64Path, command, safeAssemblyName, options);
        }
      }
      TraceUtility.TraceInformation("Executing cmd {0}", new object[] {arguments.ToString()});
      ProcessStartInfo processStartInfo = new ProcessStartInfo("cmd", arguments.ToString());
      processStartInfo.WindowStyle = windowStyle;
      // CreateNoWindow is true only for Minimized, which is the install case. Uninstall passes
      // Hidden, so this stays false.
      processStartInfo.CreateNoWindow = windowStyle == ProcessWindowStyle.Minimized;
      // The task completes when cmd exits, after the last chained ngen call.
      return Process.Start(processStartInfo).WaitForExitAsync(cancellationToken);
    }

    /// <summary>
    /// Drops each of &amp; | &lt; &gt; ^ " % so the text cannot chain, redirect, escape or expand
    /// in cmd. For example, "a&amp;b.dll" becomes "ab.dll", and null returns null.
    /// </summary>
    private static string RemoveCommandSeparators( string text )
    {
      if ( text == null )
      {
        return null;
      }

      StringBuilder builder = new StringBuilder( text.Length );
      foreach ( char c in text )
      {
        if ( "&|<>^\"%".IndexOf( c ) < 0 )
        {
          builder.Append( c );
        }
      }
      return builder.ToString();
    }

    private static void InstallInGac( IEnumerable<CompiledAssembly> assemblies )
    {
      foreach ( CompiledAssembly assembly in assemblies )
      {
        // Installs from the file path with the Default commit flag. Any failure surfaces as an
        // exception from FusionHelper and stops the remaining installs.
        CompiledImagesManager.FusionHelper.AddAssemblyToCache(assembly.Path, CompiledImagesManager.AssemblyCommitFlags.Default);
      }
    }

    /// <summary>
    /// Each call creates a fresh Fusion assembly cache object and turns HRESULT failures into
    /// exceptions through Marshal.ThrowExceptionForHR.
    /// </summary>
    private static class FusionHelper
    {
      [DllImport( "Fusion.dll", EntryPoint = "CreateAssemblyCache", CharSet = CharSet.Auto )]
      private static extern int CreateAssemblyCache( out IAssemblyCache ppAsmCache, uint dwReserved );

      public static void AddAssemblyToCache( string assembly, AssemblyCommitFlags commitType )
      {
        IAssemblyCache assemblyCache = null;
        int hr = CreateAssemblyCache( out assemblyCache, 0 );
        if ( hr != 0 )
        {
          Marshal.ThrowExceptionForHR( hr );
          return;
        }

        hr = assemblyCache.InstallAssembly( (int) commitType, assembly, IntPtr.Zero );
        // Only negative HRESULTs are failures, so positive success codes pass.
        if ( hr < 0 )
        {
          Marshal.ThrowExceptionForHR( hr );
        }
      }

      public static AssemblyCacheUninstallStatus RemoveAssemblyFromCache( string assembly )
      {
        IAssemblyCache assemblyCache = null;
        int hr = CreateAssemblyCache( out assemblyCache, 0 );
        AssemblyCacheUninstallStatus status = AssemblyCacheUninstallStatus.Unknown;
        if ( hr != 0 )
        {
          Marshal.ThrowExceptionForHR( hr );
        }
        else
        {
          // Removes by name with zero flags and returns the disposition that the native side
          // writes.
          hr = assemblyCache.UninstallAssembly( 0, assembly, IntPtr.Zero, out status );
          if ( hr < 0 )
          {
            Marshal.ThrowExceptionForHR( hr );
          }
        }
        return status;
      }
    }

    /// <summary>
    /// The numeric values are written by native code through UninstallAssembly, so they must not
    /// change.
    /// </summary>
    private enum AssemblyCacheUninstallStatus
    {
      Unknown = 0,
      Uninstalled = 1,
      StillInUse = 2,
      AlreadyUninstalled = 3,
      DeletePending = 4,
      HasInstallReference = 5,
      ReferenceNotFound = 6
    }

    /// <summary>
    /// Passed as the dwFlags of InstallAssembly, so the values must match what the native cache
    /// expects.
    /// </summary>
    private enum AssemblyCommitFlags
    {
      Default = 1,
      Force = 2
    }

    /// <summary>
    /// The members follow the native vtable order, so they must not be reordered or removed.
    /// PreserveSig returns the raw HRESULT instead of throwing.
    /// </summary>
    [ComImport]
    [Guid( "e707dcde-d1cd-11d2-bab9-00c04f8eceae" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    private interface IAssemblyCache
    {
      [PreserveSig]
      int UninstallAssembly( uint dwFlags, [MarshalAs( UnmanagedType.LPWStr )] string pszAssemblyName, IntPtr pvReserved, out AssemblyCacheUninstallStatus pulDisposition );

      [PreserveSig]
      int QueryAssemblyInfo( uint dwFlags, [MarshalAs( UnmanagedType.LPWStr )] string pszAssemblyName, IntPtr pAsmInfo );

      [PreserveSig]
      int CreateAssemblyCacheItem( uint dwFlags, IntPtr pvReserved, out IntPtr ppAsmItem, [MarshalAs( UnmanagedType.LPWStr )] string pszAssemblyName );

      [PreserveSig]
      int CreateAssemblyScavenger( out object ppAsmScavenger );

      [PreserveSig]
      int InstallAssembly( int dwFlags, [MarshalAs( UnmanagedType.LPWStr )] string pszManifestFilePath, IntPtr pvReserved );
    }
  }
}
