/*
 * Installs and uninstalls versioned copies of a fixed set of compiler assemblies into the Global
 * Assembly Cache, with native images built by ngen for some of them, and records each version in
 * CompiledImagesRegistry. Both public operations check for administrator rights first; without
 * them they relaunch the settings program elevated through UserSettings.StartCliProgram and return
 * its exit code. A named semaphore or mutex, named after the current Windows user, makes a second
 * concurrent run return ProcessAlreadyRunning. Install copies the files to a per-version folder
 * under the program data directory, registers them, adds them to the GAC and then runs ngen.
 * Uninstall runs in roughly the reverse order and keeps any assembly still listed under another
 * registered version.
 */
using PostSharp.Sdk.ManagedPostSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Sdk;
using PostSharp.Sdk.User;
using PostSharp.Sdk.Utilities;
using System.Security;
using PostSharp.VisualStudio;
using System.Collections.Immutable;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Licensing.Implementation;
using PostSharp.Settings.Utilities;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.CompiledImages
{
    /// <summary>
    /// NotifyPropertyChanged raises change notifications when Refresh reassigns InstalledVersions,
    /// and Synchronized makes callers of the instance's members take turns.
    /// </summary>
    [NotifyPropertyChanged]
    [Synchronized]
    public sealed class CompiledImagesManager
    {
        /// <summary>
        /// Refresh replaces the whole list rather than changing it in place. Install and uninstall
        /// don't update it, so callers must call Refresh again to see their effect.
        /// </summary>
        [Child]
        public ImmutableList<string> InstalledVersions { get; private set; }

        public CompiledImagesManager()
        {
            // The registry is read once at construction.
            this.Refresh();
        }

        public void Refresh()
        {
            this.InstalledVersions = CompiledImagesRegistry.GetCompiledImageVersions().ToImmutableList();
        }

        /// <summary>
        /// Holds nine file names with their options. The default from CreateCompiledAssemblyInfo is
        /// Gac, so every entry goes to the GAC, and only the engine assembly also gets a native
        /// image through Zap.
        /// </summary>
        private static readonly IReadOnlyCollection<Tuple<string, CompiledAssemblyOptions>> assembliesToInstall =
            new[]
            {
                CreateCompiledAssemblyInfo("postsharp.dll" , CompiledAssemblyOptions.Gac),
                CreateCompiledAssemblyInfo("postsharp.compiler.client.dll"), 
                CreateCompiledAssemblyInfo("postsharp.compiler.common.dll"), 
                CreateCompiledAssemblyInfo("postsharp.compiler.engine.dll" , CompiledAssemblyOptions.Gac | CompiledAssemblyOptions.Zap), 
                CreateCompiledAssemblyInfo("postsharp.compiler.settings.dll"), 
                CreateCompiledAssemblyInfo("postsharp.compiler.dependencies.dll"), 
                CreateCompiledAssemblyInfo("postsharp.compiler.hosting.dll"), 
                CreateCompiledAssemblyInfo("postsharp.compiler.hosting.netframework.dll") , 
                CreateCompiledAssemblyInfo("postsharp.compiler.platform.netframework.dll")
            };

        /// <summary>
        /// This version of the assembly that defines Aspect names both the program data subfolder
        /// and the registry entry, so each installed version gets its own copy.
        /// </summary>
        private static readonly string currentVersion =
            typeof(Aspect).Assembly.GetName().Version.ToString();

        private static Tuple<string, CompiledAssemblyOptions> CreateCompiledAssemblyInfo(string assemblyName,
            CompiledAssemblyOptions options = CompiledAssemblyOptions.Gac)
        {
            return new Tuple<string, CompiledAssemblyOptions>(assemblyName, options);
        }

        /// <summary>
        /// path is the folder holding the nine files. Nearly every failure is caught below and
        /// becomes OtherError. This includes the UserExceptions thrown when elevation fails,
        /// because they are raised inside the outer try.
        /// </summary>
        public async Task<CompiledImagesManagerExitCode> InstallCompiledImages(string path, CancellationToken cancellationToken)
        {

            // If this very assembly was loaded from the GAC, nothing is copied or registered.
            if (typeof(Aspect).Assembly.GlobalAssemblyCache)
            {
                TraceUtility.TraceError("Already in GAC");
                return CompiledImagesManagerExitCode.AlreadyInstalled;
            }

            try
            {
                if (!IsUserAnAdmin())
                {
                    Process adminProcess;
                    try
                    {
                        // Quotes are stripped so the path stays one quoted argument. A null path
                        // gives an empty quoted argument.
                        adminProcess = UserSettings.StartCliProgram("/InstallCompiledImages \"" + path?.Replace("\"", "") + "\"",
                            waitForExit: true);
                    }
                    catch (Exception e)
                    {
                        TraceUtility.TraceError(e.ToString());
                        throw new UserException($"Could not install compiled images: {e.Message}", e);
                    }

                    if (adminProcess == null)
                    {
                        throw new UserException("Cannot start PostSharp.Settings.exe with elevated privileges.");
                    }

                    await adminProcess.WaitForExitAsync(cancellationToken);
   

                    // The elevated child reports its result as an exit code, which is cast back
                    // into the same enum.
                    return (CompiledImagesManagerExitCode)adminProcess.ExitCode;
                }

                string mutexName = GetSemaphoreName();

                // With an initial and maximum count of one, the named semaphore acts like a
                // cross-process lock for this user's runs.
                using (var mutex = new Semaphore(1,1, mutexName))
                {
                    // The result looks like <ProgramData>\<currentVersion>\bin.Release, and
                    // CreateDirectory leaves an existing folder as it is.
                    string commonPath = Path.Combine(
                        FileSystemHelper.GetProgramDataDirectory(),
                        currentVersion,
                        string.Format("bin.{0}", "Release"));
                    Directory.CreateDirectory(commonPath);

                    foreach (var assembly in assembliesToInstall)
                    {
                        // Overwriting lets the same version be reinstalled. A missing source file
                        // throws, and the caller gets OtherError.
                        File.Copy(Path.Combine(path, assembly.Item1), Path.Combine(commonPath, assembly.Item1),
                            true);
                    }

                    // The options are built from the copied paths, so the GAC receives the copies
                    // in program data rather than the files in path.
                    var compiledAssemblies = assembliesToInstall
                        .Select(a => CompiledAssembly.CreateFromPath(Path.Combine(commonPath, a.Item1), a.Item2))
                        .ToList();

                    // A zero timeout doesn't block. The files have already been copied by the time
                    // this check fails.
                    bool taken = mutex.WaitOne(0);
                    if (!taken)
                    {
                        TraceUtility.TraceError("ProcessAlreadyRunning");
                        return CompiledImagesManagerExitCode.ProcessAlreadyRunning;
                    }

                    try
                    {
                        // The version is registered before the GAC and ngen steps. If either of
                        // them throws, the entry stays and OtherError is returned.
                        CompiledImagesRegistry.AddCompiledImageVersion(currentVersion, compiledAssemblies);

                        InstallInGac(compiledAssemblies.Where(a => (a.Options & CompiledAssemblyOptions.Gac) != 0));

                        // Only entries flagged Zap are passed to ngen, by name, after they are
                        // already in the GAC.
                        await CompileImages(compiledAssemblies.Where(a => (a.Options & CompiledAssemblyOptions.Zap) != 0).Select(a => a.Name), cancellationToken);
                        PostSharp.Sdk.Extensibility.Licensing.Helpers.LicenseRegistrationHelper
                            .ClosePostSharpProcesses();

                        return CompiledImagesManagerExitCode.Success;
                    }
                    finally
                    {
                        // The semaphore is released on both success and failure, after the try
                        // block's result has been decided.
                        mutex.Release();
                    }

                }
                
            }
            catch (Exception e)
            {
                TraceUtility.TraceError(e.ToString());
                return CompiledImagesManagerExitCode.OtherError;
            }

        }

        private static string GetSemaphoreName()
        {
            return WindowsIdentity.GetCurrent().Name.Replace('\\', '_') + "_PostSharpCompiledImages";
        }

        /// <summary>
        /// Despite its name, returns the set of assembly names listed under every registered
        /// version except ignoredVersion, compared without case.
        /// </summary>
        private static HashSet<string> GetAssemblyReferenceCount(string ignoredVersion)
        {
            
            HashSet<string> assemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var version in CompiledImagesRegistry.GetCompiledImageVersions())
            {
                if (version != ignoredVersion)
                {
                    foreach (var assembly in CompiledImagesRegistry.GetCompiledImageAssemblyNames(version))
                    {
                        assemblies.Add(assembly.Name);
                    }
                }

            }

            return assemblies;
        }

        /// <summary>
        /// Unlike install, an exception from launching the elevated child is written to the console
        /// and rethrown, not turned into an exit code.
        /// </summary>
        public async Task<CompiledImagesManagerExitCode> UninstallCompiledImages(string version,
            CancellationToken cancellationToken)
        {
            if (!IsUserAnAdmin())
            {
                Process adminProcess;
                try
                {
                    // The version is appended without quotes.
                    adminProcess = UserSettings.StartCliProgram("/UnInstallCompiledImages " + version, waitForExit: true, uninstalling: true);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e);
                    throw;
                }

                if (adminProcess == null)
                {
                    throw new UserException("Cannot start PostSharp.Settings.exe with elevated priviledges.");
                }

                await adminProcess.WaitForExitAsync(cancellationToken);

                return (CompiledImagesManagerExitCode)adminProcess.ExitCode;

            }
            
            string mutexName = GetSemaphoreName();

            using (var mutex = new Mutex(true, mutexName))
            {
                if (!mutex.WaitOne(0))
                {
                    return CompiledImagesManagerExitCode.ProcessAlreadyRunning;
                }

                try
                {
                    // Example: if both 1.0 and 2.0 list postsharp.dll, uninstalling 1.0 leaves it
                    // in place because 2.0 still lists it.
                    HashSet<string> referencedAssemblies = GetAssemblyReferenceCount(version); 

                    var assembliesToUninstall = CompiledImagesRegistry.GetCompiledImageAssemblyNames(version).Where(n => !referencedAssemblies.Contains(n.Name)).ToList();

                    // When every assembly is shared, the method returns here, and the registry
                    // entry for this version is not removed.
                    if (!assembliesToUninstall.Any())
                    {
                        // Nothing to do
                        return CompiledImagesManagerExitCode.Success;
                    }

                    // Native images are removed before the GAC entries.
                    await RunNgen("uninstall", assembliesToUninstall.Where(a => (a.Options & CompiledAssemblyOptions.Zap) != 0).Select(a => a.Name),
                        cancellationToken);

                    foreach (CompiledAssembly assembly in assembliesToUninstall.Where(a => (a.Options & CompiledAssemblyOptions.Gac) != 0))
                    {
                        // The disposition returned is ignored; only failing HRESULTs, which throw,
                        // stop the loop.
                        FusionHelper.RemoveAssemblyFromCache(assembly.Name);
                    }

                    CompiledImagesRegistry.RemoveCompiledImageVersion(version);

                    PostSharp.Sdk.Extensibility.Licensing.Helpers.LicenseRegistrationHelper
                        .ClosePostSharpProcesses();

                    return CompiledImagesManagerExitCode.Success;
                }
                catch (Exception e)
                {
                    // Catches failures from ngen, Fusion and the registry. The mutex is still
                    // disposed by the using block.
                    TraceUtility.TraceError(e.ToString());
                    return CompiledImagesManagerExitCode.OtherError;
                }
            }

        }

        private static Task CompileImages(IEnumerable<string> assemblyNames, CancellationToken cancellationToken)
        {
            // Has the same argument handling as uninstall; only the ngen command word differs.
            return RunNgen("install", assemblyNames, cancellationToken);
        }

        /// <summary>
        /// Builds a single cmd.exe line that runs ngen once per assembly for the 32-bit framework
        /// and again for the 64-bit one on a 64-bit OS. Completes when cmd exits, without checking
        /// its exit code.
        /// </summary>
        private static Task RunNgen(string command, IEnumerable<string> assemblyNames, CancellationToken cancellationToken)
        {

            string _32bitFramework;
            string _64bitFramework;

            // Determine current directories.
            if (System.Environment.Is64BitProcess)
            {
                _64bitFramework = RuntimeEnvironment.GetRuntimeDirectory();
                // Each framework folder is derived by swapping the folder name, so for example
                // ...\Framework64\v4.0.30319\ gives ...\Framework\v4.0.30319\.
                _32bitFramework = _64bitFramework.Replace("Framework64", "Framework"); 
            }
            else
            {
                _32bitFramework = RuntimeEnvironment.GetRuntimeDirectory();
                _64bitFramework = _32bitFramework.Replace("Framework", "Framework64"); 
            }

            string ngenPath = Path.Combine( _32bitFramework, "ngen.exe");
            string wownget = null;

            if (Environment.Is64BitOperatingSystem)
            {
                wownget = Path.Combine(_64bitFramework, "ngen.exe");
            }

            // /C makes cmd run the line and then exit. Each single & runs the next command whether
            // or not the previous one succeeded.
            var arguments = new StringBuilder("/C ");

            foreach (var assemblyName in assemblyNames)
            {
                string safeAssemblyName = assemblyName?.Replace("\"", "");
                // On a 64-bit OS, one assembly named A produces "<32-bit>\ngen.exe install "A" &
                // <64-bit>\ngen.exe install "A" & ".
                arguments.AppendFormat("{0} {1} \"{2}\" & ", ngenPath, command, safeAssemblyName);
                if (wownget != null)
                {
                    arguments.AppendFormat("{0} {1} \"{2}\" & ", wownget, command, safeAssemblyName);
                }
            }

            // A length of 3 means only "/C " was written, because there were no names, so no
            // process is started.
            if (arguments.Length == 3)
            {
                return Task.FromResult(0);
            }

            // Remove the final "& ".
            arguments.Remove(arguments.Length - 2, 2);

            TraceUtility.TraceInformation("Executing cmd {0}",arguments.ToString());
            // UseShellExecute must be true for the runas verb below to take effect.
            var startInfo = new ProcessStartInfo("cmd", arguments.ToString())
            {
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // Major version 6 and above support UAC, where the runas verb asks for elevation.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                startInfo.Verb = "runas";
            }

            return Process.Start(startInfo)
                .WaitForExitAsync(cancellationToken);

        }



        /// <summary>
        /// The entries are installed one by one, so the first failure stops the loop and leaves the
        /// earlier entries in the GAC.
        /// </summary>
        private static void InstallInGac(IEnumerable<CompiledAssembly> assemblies)
        {
            foreach (var assembly in assemblies)
            {
                // The flag value is passed to IAssemblyCache.InstallAssembly as dwFlags.
                FusionHelper.AddAssemblyToCache(assembly.Path, AssemblyCommitFlags.Default);
                
            }
            
        }

        /// <summary>
        /// Returns whether the current user is an administrator. Both public operations use it to
        /// decide between running in place and relaunching elevated.
        /// </summary>
        [DllImport( "shell32.dll" )]
        [SuppressUnmanagedCodeSecurity]  
        static extern bool IsUserAnAdmin();

        /// <summary>
        /// Mirrors the disposition values that IAssemblyCache.UninstallAssembly writes to its out
        /// parameter.
        /// </summary>
        enum AssemblyCacheUninstallStatus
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
        /// Passed unchanged as the install flags of IAssemblyCache.InstallAssembly; only Default is
        /// used here.
        /// </summary>
        enum AssemblyCommitFlags
        {
            Default = 0x1,    
            Force = 0x2,      
        }


        /// <summary>
        /// For a ComImport interface, the order of its methods must match the native vtable, so
        /// members must not be reordered or removed.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
        private interface IAssemblyCache
        {
            /// <summary>
            /// PreserveSig makes each method return its HRESULT instead of throwing, so the callers
            /// check the result themselves.
            /// </summary>
            [PreserveSig]
            int UninstallAssembly(
                uint dwFlags,
                [MarshalAs(UnmanagedType.LPWStr)] string pszAssemblyName,
                IntPtr pvReserved,
                out AssemblyCacheUninstallStatus pulDisposition);
            [PreserveSig]
            int QueryAssemblyInfo(
                uint dwFlags,
                [MarshalAs(UnmanagedType.LPWStr)] string pszAssemblyName,
                IntPtr pAsmInfo);

            [PreserveSig]
            int CreateAssemblyCacheItem(
                uint dwFlags,
                IntPtr pvReserved,
                out IntPtr ppAsmItem,
                [MarshalAs(UnmanagedType.LPWStr)] string pszAssemblyName);

            [PreserveSig]
            int CreateAssemblyScavenger(
                out object ppAsmScavenger);

            [PreserveSig]
            int InstallAssembly(
                int dwFlags,
                [MarshalAs(UnmanagedType.LPWStr)]   string pszManifestFilePath,
                IntPtr pvReserved);
        }

        #region FusionHelper

        private static class FusionHelper
        {
            /// <summary>
            /// Creates Fusion's assembly cache object; the reserved argument is always passed as 0.
            /// </summary>
            [DllImport("Fusion.dll", CharSet = CharSet.Auto)]
            private static extern int CreateAssemblyCache(out IAssemblyCache ppAsmCache, uint dwReserved);

            public static void AddAssemblyToCache(string assembly, AssemblyCommitFlags commitType)
            {

                IAssemblyCache assemblyCache = null;

                // Any nonzero result from creating the cache is turned into an exception.
                int hr = CreateAssemblyCache(out assemblyCache, 0); if (hr != 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                    return;
                }

                // Install the assembly into the GAC.
                hr = assemblyCache.InstallAssembly((int)commitType, assembly, IntPtr.Zero);
                // Only negative HRESULTs are failures, so positive success codes are accepted.
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }
            }

            /// <summary>
            /// Removes the assembly by name and returns the disposition reported by Fusion, which
            /// stays Unknown if none is written.
            /// </summary>
            public static AssemblyCacheUninstallStatus RemoveAssemblyFromCache(string assembly)
            {

                IAssemblyCache assemblyCache = null;

                int hr = CreateAssemblyCache(out assemblyCache, 0);
                AssemblyCacheUninstallStatus status = AssemblyCacheUninstallStatus.Unknown;

                if (hr != 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }
                else
                {
                    // Passes 0 flags and no install reference.
                    hr = assemblyCache.UninstallAssembly(0, assembly, IntPtr.Zero, out status);
                    if (hr < 0)
                    {
                        Marshal.ThrowExceptionForHR(hr);
                    }
                }

                return status;
            }
        }

        #endregion

    }

}
