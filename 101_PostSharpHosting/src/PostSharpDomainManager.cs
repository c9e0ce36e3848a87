/*
 * Hosts the PostSharp engine in a CLR process as its application-domain manager and links a native
 * unmanaged host to managed code. The native host calls Initialize in the primary domain, which
 * creates an unnamed platform mutex, registers platform services and initializes the license
 * manager. Start then runs either a pipe server or the console program. Each domain made through
 * CreateDomain receives a serializable InitializationInfo that carries the host's COM pointer, the
 * mutex handle, the shared license manager and the configuration file, and repeats the platform
 * setup there. The native host also calls back through the explicit interface members to find and
 * open assemblies and to trace.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Policy;
using PostSharp.Extensibility;
using PostSharp.Sdk;
using PostSharp.Constraints;
using PostSharp.Compiler.Hosting.NetFramework;
using PostSharp.Platform;
using PostSharp.Platform.NetFramework;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.User;

namespace PostSharp.Hosting
{
    [Obfuscation(Exclude = true)]
    [Internal]
    public partial class PostSharpDomainManager : AppDomainManager, IPostSharpDomainManager
    {
        /// <summary>
        /// Raw mutex handle. Initialize creates it in the primary domain, CreateDomain copies it to
        /// child domains through InitializationInfo, and Uninitialize closes it.
        /// </summary>
        private IntPtr platformMutexHandle;
        /// <summary>
        /// Set by the constructor, so it holds the manager most recently constructed in this
        /// domain.
        /// </summary>
        private static PostSharpDomainManager current;

        // A domain that no host gave this manager (Mono takes no application-domain manager) gets one on first use.
        public static PostSharpDomainManager Current => current ?? CreateForDomain();
        private readonly HostSecurityManager hostSecurityManager = new PostSharpSecurityManager();
        /// <summary>
        /// Set only by Initialize, so it is true only in the primary domain; Uninitialize uses it
        /// so that only that domain closes the mutex handle the child domains share.
        /// </summary>
        private bool isPrimaryDomain;

        /// <summary>
        /// Stored together with the host configuration file so that CreateDomain can forward both
        /// to every child domain.
        /// </summary>
        private IntPtr getClrIdentityManagerFunctionPointer;
        private string hostConfigurationFile;

        /// <summary>
        /// Win32 CreateMutex, which returns a zero handle when it fails.
        /// </summary>
        [DllImport( "kernel32.dll" )]
        private static extern IntPtr CreateMutex( IntPtr lpMutexAttributes, bool bInitialOwner, string lpName );

        [DllImport( "kernel32.dll" )]
        private static extern bool CloseHandle( IntPtr handle );

        /// <summary>
        /// Set by Initialize in the primary domain, and in a child domain by
        /// InitializationInfo.Initialize from the COM pointer passed across.
        /// </summary>
        internal IPostSharpUnmanagedHost Host { get; private set; }

        public PostSharpDomainManager()
        {
            current = this;
        }

        /// <summary>
        /// Returns the same PostSharpSecurityManager instance for the whole life of this manager.
        /// </summary>
        public override HostSecurityManager HostSecurityManager => this.hostSecurityManager;

        public override void InitializeNewDomain( AppDomainSetup appDomainInfo )
        {
            base.InitializeNewDomain( appDomainInfo );
            // RegisterWithHost makes the runtime hand this manager to the unmanaged host.
            this.InitializationFlags = AppDomainManagerInitializationOptions.RegisterWithHost;
        }

        public override AppDomain CreateDomain( string friendlyName, Evidence securityInfo, AppDomainSetup appDomainInfo )
        {
            // This changes the caller's setup object before the domain is created, so the caller
            // sees MultiDomainHost afterwards.
            appDomainInfo.LoaderOptimization = LoaderOptimization.MultiDomainHost;

            var domain = base.CreateDomain( friendlyName, securityInfo, appDomainInfo );

            // Host and the license manager's shared manager must already exist, which Initialize
            // ensures. When the setup names no configuration file, the host's own file is used.
            var info = new InitializationInfo(
                Marshal.GetIUnknownForObject( this.Host ),
                this.platformMutexHandle,
                LocalUserLicenseManager.Instance.CurrentSharedManager,
                this.getClrIdentityManagerFunctionPointer,
                appDomainInfo.ConfigurationFile ?? this.hostConfigurationFile,
                ProcessUtilities.IsCurrentProcessUnattended );

            // DoCallBack serializes info into the new domain and runs Initialize there, so the
            // child is fully set up before it is returned.
            domain.DoCallBack( info.Initialize );

            return domain;
        }

        /// <summary>
        /// Registered in each child domain by InitializationInfo.Initialize and runs when that
        /// domain unloads.
        /// </summary>
        private void AppDomainOnDomainUnload( object sender, EventArgs eventArgs )
        {
            // The platform's services of the domain: the assembly cache clears the host's file redirections.
            IAssemblyCacheService assemblyCache;
            if ( SystemServiceLocator.TryGetService( out assemblyCache ) )
            {
                ( assemblyCache as IDisposable )?.Dispose();
            }
        }

        /// <summary>
        /// Entry point the native host calls in the primary domain. It stores the values
        /// CreateDomain forwards later, and any failure is reported on every channel of
        /// ReportException before it is rethrown.
        /// </summary>
        public void Initialize( IPostSharpUnmanagedHost host, IntPtr getClrIdentityManagerFunctionPointer, string hostConfigurationFile )
        {
            this.Host = host;
            this.getClrIdentityManagerFunctionPointer = getClrIdentityManagerFunctionPointer;
            this.hostConfigurationFile = hostConfigurationFile;

            try
            {
                this.isPrimaryDomain = true;

                this.Host = host;

                // The unnamed mutex is created once, in the primary domain. Its raw handle is
                // handed to every child domain.
                this.platformMutexHandle = CreateMutex( IntPtr.Zero, false, null );
                if ( this.platformMutexHandle == IntPtr.Zero )
                {
                    throw new Win32Exception( Marshal.GetLastWin32Error(), "Cannot create the platform mutex." );
                }


                // This order matters. The platform comes first, and the licence manager must be
                // initialized before any CreateDomain call, because that call passes its shared
                // manager to the new domain.
                InitializePlatform( getClrIdentityManagerFunctionPointer, hostConfigurationFile );
                
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();

                
            }
            catch ( Exception e )
            {
                ReportException( e );
                throw;
            }
        }

        /// <summary>
        /// Runs once per domain: from Initialize in the primary domain and from
        /// InitializationInfo.Initialize in each child.
        /// </summary>
        private static void InitializePlatform( IntPtr getClrIdentityManagerFunctionPointer, string hostConfigurationFile )
        {
            var clrMajorVersion = Environment.Version.Major;
            // Only CLR major version 4 is accepted; any other version stops initialization.
            if ( clrMajorVersion != 4 )
            {
                throw new SystemException( string.Format( "Invalid CLR version: {0}.", Environment.Version ) );
            }

            // The platform is the set of system services that the host registers (the newest line has no platform object).
            // The .NET Framework signs through its runtime's strong-name interface; Mono has none, and the engine's
            // managed service signs there.
            if ( Type.GetType( "Mono.Runtime" ) == null )
            {
                NetFrameworkDefaultHostingSystemServices.Initialize();
            }
            else
            {
                NetFrameworkDefaultSystemServices.Initialize();
                NetFrameworkDefaultPlatformServices.Initialize();
                SystemServiceLocator.SetService<IStrongNameService>( new ManagedStrongNameService(), true );
            }

            // One loading-service object is registered under two interfaces, file loading and
            // location, and both services are built with this domain's Current manager.
            SystemServiceLocator.SetService<IAssemblyCacheService>( new NativeNetFrameworkAssemblyCacheService( Current ), true );
            var assemblyLoadingService = new NativeNetFrameworkAssemblyFileLoadingService( Current );
            SystemServiceLocator.SetService<IAssemblyFileLoadingService>( assemblyLoadingService, true );
            SystemServiceLocator.SetService<IAssemblyLocationService>( assemblyLoadingService, true );
        }

        /// <summary>
        /// Does nothing in child domains, because their copy of the handle belongs to the primary
        /// domain.
        /// </summary>
        public void Uninitialize()
        {
            if (this.isPrimaryDomain)
            {
                CloseHandle(this.platformMutexHandle);
                this.platformMutexHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// With server true, it starts a pipe server with a 15-minute timeout and returns 0 once
        /// Start returns. Otherwise it runs the console program and returns that program's result
        /// as the exit code.
        /// </summary>
        public int Start(bool server)
        {
            try
            {

                if (server)
                {
                    var server2 = new PipeServer(new PipeServerOptions { Timeout = TimeSpan.FromMinutes(15), Actuator = new AppDomainActuator() });
                    server2.Start();
                    return 0;
                }

                // The first command-line element is the program path and is dropped. For example,
                // ["host.exe","a.dll","/X"] leaves ["a.dll","/X"].
                var args = Environment.GetCommandLineArgs();
                var remainingArgs = new string[args.Length - 1];
                Array.Copy(args, 1, remainingArgs, 0, remainingArgs.Length);

                var program = new ConsoleProgram(remainingArgs);
                return (int)program.Execute();
            }
            catch (Exception e)
            {
                ReportException(e);
                // Any exception is reported and turned into exit code 12 rather than being passed
                // to the native host.
                return 12;
            }
        }

        /// <summary>
        /// Writes the full exception text to an attached debugger, the pipe-server error log and
        /// standard error, then hands it to the exception packager.
        /// </summary>
        private static void ReportException(Exception e)
        {
            Debugger.Log(5, "PostSharp", e.ToString() + Environment.NewLine);
            PipeServerErrorReporting.Log(e.ToString());
            Console.Error.WriteLine(e.ToString());
            ExceptionPackagerHelper.ReportException(e);
        }

        /// <summary>
        /// Native callback that resolves an assembly name to a path through the current project's
        /// locator. It first writes an empty string so that a false result leaves an empty buffer.
        /// </summary>
        unsafe bool IPostSharpDomainManager.FindAssembly( string assemblyName, [Out,MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] char* assemblyPath )
        {
            *assemblyPath = '\0';

            // The domain is the current project's; returns not found when no domain exists yet.
            var domain = ((Project) PostSharpEnvironment.CurrentProject)?.Domain;
            if ( domain == null )
            {
                return false;
            }

            string path;
            if ( !domain.AssemblyLocator.FindAssembly( AssemblyNameWrapper.GetWrapper( assemblyName ), out path ) )
            {
                return false;
            }
            else if ( path.Length > 260 )
            {
                // Paths longer than 260 characters raise an assertion instead of being written.
                throw new AssertionFailedException( "Assembly path too long." );
            }
            else
            {
                // Copies path.Length UTF-16 characters and then puts the terminator at index
                // path.Length, so a 260-character path occupies 261 characters.
                Marshal.Copy( path.ToCharArray(), 0, new IntPtr( assemblyPath ), path.Length );
                assemblyPath[path.Length] = '\0';

                return true;
            }
        }

        /// <summary>
        /// Loads the file as a LocalAllocFileImage and returns its base address and size to the
        /// native caller; DisposeWithoutFreeing is then called on the image.
        /// </summary>
        void IPostSharpDomainManager.OpenAssembly( string path, out IntPtr address, out int size )
        {
            LocalAllocFileImage fileImage;

            fileImage = new LocalAllocFileImage( path );
            address = fileImage.BaseAddress;
            size = fileImage.Size;
            fileImage.DisposeWithoutFreeing();
        }

        void IPostSharpDomainManager.Trace(string message)
        {
            // Does nothing when no pipe-server trace exists; the prefix marks lines that come from
            // the native host.
            HostingTrace.PipeServer?.WriteLine("(ClrHost) " + message);
        }

        /// <summary>
        /// Registered in child domains. It forwards to the running compiler program when there is
        /// one and otherwise goes straight to the exception packager.
        /// </summary>
        private static void OnUnhandledException( object sender, UnhandledExceptionEventArgs e )
        {
            if ( Compiler.Hosting.Program.Current != null )
            {
                Compiler.Hosting.Program.Current.OnUnhandledException( (Exception) e.ExceptionObject );
                return;
            }

            ExceptionPackagerHelper.ReportException( (Exception) e.ExceptionObject );
        }

        /// <summary>
        /// Runs func inside this manager's domain. Because the result is a MarshalByRefObject, a
        /// caller in another domain receives a proxy.
        /// </summary>
        public MarshalByRefObject Execute( Func<MarshalByRefObject> func )
        {
            return func();
        }


        /// <summary>
        /// Serializable so that DoCallBack can copy it into the child domain; its fields are values
        /// captured in the primary domain.
        /// </summary>
        [Serializable]
        [Obfuscation(Exclude = true)]
        private class InitializationInfo
        {
            private readonly IntPtr getClrIdentityManagerFunctionPointer;
            private readonly string hostConfigurationFile;
            private readonly IntPtr hostHandle;
            private readonly IntPtr platformMutexHandle;
            private readonly SharedUserLicenseManager sharedLicenseManager;
            private readonly bool isProcessUnattended;

            public InitializationInfo( IntPtr hostHandle, IntPtr platformMutexHandle, SharedUserLicenseManager sharedLicenseManager, IntPtr getClrIdentityManagerFunctionPointer, string hostConfigurationFile, bool isProcessUnattended )
            {
                this.hostHandle = hostHandle;
                this.platformMutexHandle = platformMutexHandle;
                this.sharedLicenseManager = sharedLicenseManager;
                this.getClrIdentityManagerFunctionPointer = getClrIdentityManagerFunctionPointer;
                this.hostConfigurationFile = hostConfigurationFile;
                this.isProcessUnattended = isProcessUnattended;
            }

            public void Initialize()
            {
                // Here Current is the child domain's own manager; the IUnknown pointer from the
                // primary domain is turned back into the host object.
                Current.Host = (IPostSharpUnmanagedHost) Marshal.GetObjectForIUnknown( this.hostHandle );

                InitializePlatform( getClrIdentityManagerFunctionPointer, hostConfigurationFile );
                
                // Registered in child domains only; the primary domain does not subscribe through
                // this path.
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                AppDomain.CurrentDomain.DomainUnload += Current.AppDomainOnDomainUnload;

                // Every child locks on the same mutex handle the primary domain created.
                PlatformLock.Handle = this.platformMutexHandle;

                // Child domains use a local-only license manager backed by the shared manager of
                // the primary domain. The primary domain initializes directly.
                LocalUserLicenseManager.InitializeLocalOnly<LocalUserLicenseManager>( this.sharedLicenseManager );

                // Copies the primary process's unattended flag into this domain.
                ProcessUtilities.IsCurrentProcessUnattended = this.isProcessUnattended;

            }


        }
    }
}
