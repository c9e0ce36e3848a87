/*
 * Prepares and launches an external compiler tool for one input assembly, then reports whether it
 * succeeded. Execute checks its inputs and the runtime, has BuildToolsHelper extract the tools and
 * resolve the tool path, and may merge host binding-redirect files into the tool's .config. It
 * then runs the tool in one of three ways: through a pipe client, through dotnet.exe when the
 * tools target .NETCoreApp, or directly with up to three attempts. Every route builds its
 * arguments with GetCommandLineArguments, which also writes a generated postsharp.config into
 * IntermediateDirectory. MergeAppConfig must run before that, because it sets the /config file and
 * can add /path entries. Cancellation reaches the child process through a named semaphore whose
 * name is passed as /cancel:.
 */
using PostSharp.Compiler.Client.Pipe;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NuGet.Frameworks;
using System.Xml;
using System.Xml.Linq;
using NuGet.Versioning;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// Callers set the properties, call Execute, then read ExitCode. The three exit-code constants
    /// below are compared with the tool's exit code. Two of them make the direct-run loop in
    /// Execute start another attempt, and the third makes Execute log an error about the .NET
    /// Framework runtime. Execute adds to Properties and StartupPath, so a second call on the same
    /// instance starts from the first call's additions.
    /// </summary>
    public sealed class BuildClient
    {
        // ReSharper disable once InconsistentNaming errcode
        internal const int AntivirusDetectedErrorCode = 0x9544DE7;
        // ReSharper disable once InconsistentNaming errcode
        internal const int InvalidNetFrameworkRuntimeErrorCode = 0x951C112;
        // ReSharper disable once InconsistentNaming errcode
        internal const int IntermittentRuntimeFailureErrorCode = 0xf;

        private readonly ILogger logger;
        /// <summary>
        /// Several public properties (ToolDirectory, ProgramDataDirectory, MutexTimeout,
        /// ToolsFramework, ArchiveFile) read and write this helper, so setting them configures its
        /// extraction and tool lookup.
        /// </summary>
        private readonly BuildToolsHelper buildToolsHelper;
        /// <summary>
        /// A fresh Guid makes the name unique per instance, and the Local\ prefix puts the Windows
        /// named object in the session namespace. Execute creates the semaphore under this name,
        /// and GetCommandLineArguments passes the same name to the tool as /cancel:.
        /// </summary>
        private readonly string cancellationSemaphoreName = $"Local\\postsharp-cancel-{Guid.NewGuid()}";

        public BuildClient( ILogger logger )
        {
            this.logger = logger;
            this.buildToolsHelper = new BuildToolsHelper( logger );
            // 10 minutes is 600,000 milliseconds. The value is handed to PipeClient only when the
            // pipe server is used.
            this.PipeTimeout = (int)TimeSpan.FromMinutes( 10 ).TotalMilliseconds;

            // These start empty rather than null, although GetCommandLineArguments still checks
            // the lists for null, because callers can assign null through the setters.
            this.Properties = new Dictionary<string, string>();
            this.TraceCategories = new List<string>();
            this.ExpectedMessages = new List<string>();
            this.DisabledMessages = new List<string>();
            this.EscalatedMessages = new List<string>();
        }

        /// <summary>
        /// When true, Execute returns true whatever ExitCode the tool produced. Early failures
        /// before the tool runs still return false.
        /// </summary>
        public bool IgnoreError { get; set; }

        /// <summary>
        /// Set only once the tool has actually run, so it stays at its previous value (0 on a new
        /// instance) when Execute stops early.
        /// </summary>
        public int ExitCode { get; private set; }

        /// <summary>
        /// Each entry is trimmed with trimmableChars and sent as /E:&lt;text&gt;. For example, "
        /// ABC001\n" becomes /E:ABC001.
        /// </summary>
        public List<string> ExpectedMessages { get; set; }

        /// <summary>
        /// Each entry is trimmed and sent as /D:&lt;text&gt;.
        /// </summary>
        public List<string> DisabledMessages { get; set; }

        /// <summary>
        /// Each entry is trimmed and sent as /S:&lt;text&gt;.
        /// </summary>
        public List<string> EscalatedMessages { get; set; }

        /// <summary>
        /// When true, the tool receives /u.
        /// </summary>
        public bool FailOnUnexpectedMessage { get; set; }

        /// <summary>
        /// Required by Execute. It becomes the first entry of the argument list.
        /// </summary>
        public string InputAssembly { get; set; }

        public string InputReferenceDirectory { get; set; }

        /// <summary>
        /// These paths are added as Using elements after any postsharp.config files found by
        /// walking up from ProjectDirectory.
        /// </summary>
        public string[] Projects { get; set; }

        /// <summary>
        /// References with an .exe, .dll, .winmd or .winmdobj extension become Item elements named
        /// ProjectReference. MergeAppConfig also searches their FusionName metadata when it meets
        /// an upward binding redirect.
        /// </summary>
        public Item[] ProjectReferences { get; set; }

        /// <summary>
        /// Filtered by the same extensions as ProjectReferences and written as Item elements named
        /// OtherReference.
        /// </summary>
        public Item[] OtherReferences { get; set; }

        /// <summary>
        /// Each non-blank entry becomes a /path pair. MergeAppConfig may create this list and
        /// append reference directories to it.
        /// </summary>
        public List<string> StartupPath { get; set; }

        public string ToolDirectory
        {
            get { return this.buildToolsHelper.ToolsDirectory; }

            set { this.buildToolsHelper.ToolsDirectory = value; }
        }

        public string ProgramDataDirectory
        {
            get { return this.buildToolsHelper.ProgramDataDirectory; }

            set { this.buildToolsHelper.ProgramDataDirectory = value; }
        }

        /// <summary>
        /// When it does not parse as a Version and RequiresVsix is set, the tool receives
        /// /InstallVsx.
        /// </summary>
        public string VsixVersion { get; set; }

        /// <summary>
        /// Only read on the .NETCoreApp route, where it is parsed as a NuGet framework name.
        /// </summary>
        public string TargetFramework { get; set; }

        internal ILogger Logger => this.logger;

        public Dictionary<string, string> Properties { get; set; }
        
        public List<string> TraceCategories { get; set; }

        public bool NoLogo { get; set; }

        public bool AttachDebugger { get; set; }
        
        public bool ClientAttachDebugger { get; set; }

        /// <summary>
        /// Receives the generated postsharp.config, the merged app config and, on the .NETCoreApp
        /// route, the hard-linked compiler files. Execute always copies it into Properties,
        /// overwriting any caller value.
        /// </summary>
        public string IntermediateDirectory { get; set; }

        /// <summary>
        /// Execute clears this for unattended processes before choosing the run route.
        /// </summary>
        public bool UsePipeServer { get; set; }

        /// <summary>
        /// Milliseconds, passed to PipeClient.
        /// </summary>
        public int PipeTimeout { get; set; }


        public int MutexTimeout
        {
            get { return this.buildToolsHelper.MutexTimeout; }
            set { this.buildToolsHelper.MutexTimeout = value; }
        }

        /// <summary>
        /// All whitespace is stripped before it is sent as /L:.
        /// </summary>
        public string License { get; set; }

        /// <summary>
        /// Each entry becomes a Using element, placed before the discovered and explicit project
        /// files.
        /// </summary>
        public string[] AddIns { get; set; }
        

        /// <summary>
        /// Start of the upward search for postsharp.config files, and the ReferenceDirectory
        /// attribute of the generated project.
        /// </summary>
        public string ProjectDirectory { get; set; }

        /// <summary>
        /// Compared case-insensitively. Null, empty and "x86" need no check, "x64" needs a 64-bit
        /// operating system, and any other value fails Execute.
        /// </summary>
        public string ProcessorArchitecture { get; set; }

        public string ToolsFramework
        {
            get { return this.buildToolsHelper.ToolsFramework; }
            set { this.buildToolsHelper.ToolsFramework = value; }
        }

        public string ToolsRuntimeVersion { get; set; }

        /// <summary>
        /// Inserted verbatim between the --fx-version pair and the compiler path on the dotnet.exe
        /// command line.
        /// </summary>
        public string ToolsRuntimeOptions { get; set; }
        
        /// <summary>
        /// Sent as /C:&lt;value&gt; when not empty.
        /// </summary>
        public string CompatibilityLevel { get; set; }


        /// <summary>
        /// Sent as /M:&lt;value&gt; when not empty.
        /// </summary>
        public string MetricsFile { get; set; }


        /// <summary>
        /// Files whose dependentAssembly elements MergeAppConfig appends to the tool's config. With
        /// the pipe server and a SolutionBuildId, only the first file is used, and only as the
        /// /config value.
        /// </summary>
        public string[] HostConfigurationFiles { get; set; }

        public string ArchiveFile
        {
            get { return this.buildToolsHelper.ArchiveFile; }
            set { this.buildToolsHelper.ArchiveFile = value; }
        }

        /// <summary>
        /// Without it, GetMustInstallVsix never asks for /InstallVsx.
        /// </summary>
        public bool RequiresVsix { get; set; }

        public bool AllowRemoteExecution { get; set; }

        /// <summary>
        /// Together with UsePipeServer, it makes MergeAppConfig skip merging. It is sent as
        /// /buildId only on the pipe route.
        /// </summary>
        public string SolutionBuildId { get; set; }

        /// <summary>
        /// Sent as /appDomainKey only when UsePipeServer is set.
        /// </summary>
        public string AppDomainKey { get; set; }

        public string NetCoreSdkVersion { get; set; }

        public bool BuildTimeDependencyRestoreDisabled { get; set; }

        public string BuildTimeDependencyDirectory { get; set; }

        public string ProjectAssetsFile { get; set; }
        
        public bool NoProjectAssetsFile { get; set; }

        public string AdditionalDepsFiles { get; set; }

        public string AdditionalProbingPaths { get; set; }


        /// <summary>
        /// Computed by Execute before any argument list is built, because GetCommandLineArguments
        /// reads it to decide on /InstallVsx.
        /// </summary>
        bool mustInstallVsix;

        /// <summary>
        /// .NETFramework 4.7.1 and .NETCoreApp 2.1 as NuGet framework identities.
        /// </summary>
        internal static readonly NuGetFramework CompilerNetFrameworkTargetFramework = 
            new NuGetFramework( FrameworkConstants.FrameworkIdentifiers.Net, new Version( 4, 7, 1, 0 ) );
        internal static readonly NuGetFramework CompilerNetCoreTargetFramework = 
            new NuGetFramework( FrameworkConstants.FrameworkIdentifiers.NetCoreApp, new Version( 2, 1, 0, 0 ) );

        /// <summary>
        /// Detected once, when the class is first used. Execute logs the detection text and turns
        /// the pipe server off for unattended processes.
        /// </summary>
        static readonly bool isProcessUnattended;
        static readonly string isProcessUnattendedLog;

        static BuildClient()
        {
            isProcessUnattended = ProcessUtilities.DetectUnattendedProcess( out isProcessUnattendedLog );
        }

        /// <summary>
        /// Returns true only when RequiresVsix is set and VsixVersion does not parse. For example,
        /// null or "" gives true. A parseable version always gives false, but one below 6.2 gets a
        /// warning first. Build and revision are ignored, so "6.1.9" warns and "6.2.0" does not.
        /// </summary>
        bool GetMustInstallVsix()
        {
            if ( !this.RequiresVsix )
            {
                return false;
            }

            if ( Version.TryParse( this.VsixVersion, out var v ) )
            {
                Version assemblyVersion = Version.Parse( "6.2.8.0" );
                if ( v.Major < assemblyVersion.Major || ( v.Major == assemblyVersion.Major && v.Minor < assemblyVersion.Minor ) )
                {
                    logger.LogWarning( "The version of PostSharp Tools for Visual Studio ({0}) is older than the version of the PostSharp NuGet package ({1}) in this project.", this.VsixVersion, "6.2.8.0" );
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// True in a 64-bit process on a 64-bit Windows.
        /// </summary>
        static bool IsAmd64()
        {
            return Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITECTURE" ) == "AMD64";
        }

        /// <summary>
        /// True for a 32-bit process running on 64-bit Windows. With IsAmd64 it covers both cases
        /// in which an x64 build is possible.
        /// </summary>
        static bool IsWow64()
        {
            return Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITECTURE" ) == "x86" &&
                   Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITEW6432" ) == "AMD64";
        }

        /// <summary>
        /// Lowercase two-digit hex per byte. For example, bytes 0x0A,0xFF give "0aff", and a null
        /// array gives the literal "null". The lowercase form is what the dictionary keys in
        /// MergeAppConfig hold, and what the reference filter compares against the config's
        /// publicKeyToken, ignoring case.
        /// </summary>
        static string FormatHex( byte[] hash )
        {
            if ( hash == null )
            {
                return "null";
            }

            var hashString = new System.Text.StringBuilder( hash.Length * 2 );
            for ( int i = 0; i < hash.Length; i++ )
            {
                byte b = hash[i];
                hashString.AppendFormat( "{0:x2}", (int) b );
            }

            return hashString.ToString();
        }

        /// <summary>
        /// Only the ends of each string are trimmed; whitespace inside is kept.
        /// </summary>
        static readonly char[] trimmableChars = {' ', '\t', '\f', '\n', '\r'};
        /// <summary>
        /// Set by MergeAppConfig and emitted by GetCommandLineArguments as the /config value. It
        /// stays null when the pipe branch finds no host files.
        /// </summary>
        string hostAppConfig;

        /// <summary>
        /// Chooses the app config the tool will use. It returns false only when a merge is needed
        /// and the source lacks an assemblyBinding node. Merging appends the host files'
        /// dependentAssembly elements to the tool's config and saves the result in
        /// IntermediateDirectory. Upward redirects of system assemblies listed in dependencies.txt
        /// add the redirected references' directories to StartupPath.
        /// </summary>
        bool MergeAppConfig( string sourceFile )
        {
            // Returning here also skips the system-assembly scan, so StartupPath gains nothing
            // from redirects on this route.
            if ( this.UsePipeServer && !string.IsNullOrEmpty( this.SolutionBuildId ) )
            {
                // When using a pipe server, we don't do anything special with the config files.
                if ( this.HostConfigurationFiles != null && this.HostConfigurationFiles.Length > 0 )
                {
                    this.hostAppConfig = this.HostConfigurationFiles[0];
                }

                return true;
            }

            if ( this.HostConfigurationFiles == null || this.HostConfigurationFiles.Length == 0 )
            {
                // If we don't need to merge files, we don't have to copy.
                this.hostAppConfig = sourceFile;
                // The tool's own config file is passed unchanged as /config.
                return true;
            }

            // We need to merge.
            this.hostAppConfig = Path.Combine( this.IntermediateDirectory, @"postsharp.merged.app.config" );

            // Get all system assemblies from references.
            var systemAssemblies = File.ReadAllLines( Path.Combine( Path.GetDirectoryName( sourceFile ), "dependencies.txt" ) )
                .Select( l => new AssemblyName( l ) )
                .ToDictionary( a => a.Name + "," + FormatHex( a.GetPublicKeyToken() ), a => a );



            var nameTable = new NameTable();
            var namespaceManager = new XmlNamespaceManager( nameTable );
            // The binding elements live in this namespace, so the XPath queries below only match
            // through the "a" prefix.
            namespaceManager.AddNamespace( "a", "urn:schemas-microsoft-com:asm.v1" );

            var destination = new XmlDocument( nameTable );
            destination.Load( sourceFile );

            // Only the first assemblyBinding of the source is used as the target for every
            // imported element.
            var destinationBindings = (XmlElement) destination.SelectSingleNode( "/configuration/runtime/a:assemblyBinding", namespaceManager );
            if ( destinationBindings == null )
            {
                this.logger.LogError( "File '{0}' does not contain a node /configuration/runtime/assemblyBinding.", sourceFile );
                return false;
            }


            // Files are merged in array order, so later files' elements follow earlier ones in the
            // saved config.
            foreach ( var hostConfigFile in this.HostConfigurationFiles )
            {
                this.logger.LogMessage( "Merging assembly binding policy file {0}.", hostConfigFile );

                var document = new XmlDocument( nameTable );
                document.Load( hostConfigFile );

                int i = 0;
                foreach ( XmlElement node in document.SelectNodes( "/configuration/runtime/a:assemblyBinding/a:dependentAssembly", namespaceManager ) )
                {
                    // Each element is imported and counted before the system-assembly checks, so
                    // elements skipped by the continue below are still merged and counted.
                    destinationBindings.AppendChild( destination.ImportNode( node, true ) );
                    i++;

                    // Check if this dependent assembly defines a system assembly that we reference.
                    // If we reference the system assembly and define redirection, we should add a reference to
                    // the redirection target.

                    if ( node["assemblyIdentity"] is XmlElement assemblyIdentityNode && this.ProjectReferences != null )
                    {
                        string assemblyName = assemblyIdentityNode.Attributes["name"]?.Value;
                        if ( assemblyName == null )
                        {
                            continue;
                        }

                        // A missing token attribute yields "Name," as the key, which
                        // FormatHex-built keys do not produce for any non-empty token.
                        string publicKeyToken = assemblyIdentityNode.Attributes["publicKeyToken"]?.Value;
                        var publicKeyTokenCombined = assemblyName + "," + publicKeyToken;

                        if ( systemAssemblies.TryGetValue( publicKeyTokenCombined, out AssemblyName dependencyAssemblyName ) )
                        {
                            if ( node["bindingRedirect"]?.Attributes["newVersion"]?.Value is string redirectionTargetString && Version.TryParse( redirectionTargetString, out var redirectionTarget )  )
                            {
                                if ( redirectionTarget > dependencyAssemblyName.Version )
                                {
                                    this.logger.LogVerbose( "The project uses a system assembly of higher version: {0}.", assemblyName );

                                    // Find the reference that is redirected.
                                    var referencesToAdd = this.ProjectReferences.Where( item =>
                                        {
                                            if ( !item.Metadata.TryGetValue( "FusionName", out var fusionName ) )
                                            {
                                                return false;
                                            }

                                            // Filter by assembly name and token first for faster execution.
                                            if ( !fusionName.StartsWith( assemblyName + ",", StringComparison.OrdinalIgnoreCase ) )
                                            {
                                                return false;
                                            }

                                            var referenceAssemblyName = new AssemblyName( fusionName );

                                            return string.Equals( referenceAssemblyName.Name, assemblyName, StringComparison.OrdinalIgnoreCase ) 
                                                && string.Equals( FormatHex( referenceAssemblyName.GetPublicKeyToken() ), publicKeyToken, StringComparison.OrdinalIgnoreCase )
                                                && referenceAssemblyName.Version == redirectionTarget;
                                        } )
                                        .ToList();

                                    if ( !referencesToAdd.Any() )
                                    {
                                        this.logger.LogWarning( "A binding redirection was found for a system assembly '{0}, Version={1}, PublicKeyToken={2}', but no reference was found in the project.",
                                            assemblyName, redirectionTargetString, publicKeyToken );
                                    }
                                    else
                                    {
                                        if ( this.StartupPath == null )
                                        {
                                            this.StartupPath = new List<string>();
                                        }

                                        foreach ( var item in referencesToAdd )
                                        {
                                            // The directory of the referenced file is added. The
                                            // same directory can be added more than once.
                                            this.StartupPath.Add( Path.GetDirectoryName( item.Value ) );
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                this.logger.LogVerbose( "Merged {0} dependentAssembly element(s) from {1}.", i, hostConfigFile );
            }

            this.logger.LogVerbose( "Saving merge file '{0}'.", this.hostAppConfig );
            // The merged file is rewritten on every merge, so stale content from earlier builds is
            // replaced.
            destination.Save( this.hostAppConfig );

            return true;
        }

        /// <summary>
        /// Lazily yields ProjectReferences first, then OtherReferences, each tagged with its
        /// element name. The extension test ignores case, so "A.DLL" is kept and "a.xml" is not.
        /// </summary>
        IEnumerable<KeyValuePair<string, Item>> GetItems()
        {
            string[] extensions = { ".exe", ".dll", ".winmd", ".winmdobj" };

            if ( this.ProjectReferences != null )
            {
                foreach ( Item item in this.ProjectReferences )
                {
                    if ( System.Array.IndexOf( extensions, Path.GetExtension( item.Value ).ToLowerInvariant() ) >= 0 )
                    {
                        yield return new KeyValuePair<string, Item>( "ProjectReference", item );
                    }
                }
            }

            if ( this.OtherReferences != null )
            {
                foreach ( Item item in this.OtherReferences )
                {
                    if ( System.Array.IndexOf( extensions, Path.GetExtension( item.Value ).ToLowerInvariant() ) >= 0 )
                    {
                        yield return new KeyValuePair<string, Item>( "OtherReference", item );
                    }
                }
            }
        }

        /// <summary>
        /// Returns false on setup failures, which happen before the tool runs. Otherwise it returns
        /// IgnoreError || ExitCode == 0. It throws ArgumentException when ToolDirectory or
        /// InputAssembly is blank, and OperationCanceledException at the cancellation checks.
        /// </summary>
        public bool Execute( CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();

            if ( this.ClientAttachDebugger )
            {
                DebuggerHelper.AttachDebugger( cancellationToken );
            }

            if ( string.IsNullOrWhiteSpace( this.ToolDirectory ) )
            {
                throw new ArgumentException( "The ToolDirectory property has not been specified." );
            }

            if ( string.IsNullOrWhiteSpace( this.InputAssembly ) )
            {
                throw new ArgumentException( "The InputAssembly property has not been specified." );
            }

            // The old .NET 4.0 CLR cannot run PostSharp 4.0.
            if ( Type.GetType( "System.WeakReference`1", false ) == null )
            {
                this.logger.LogError( "You need to have .NET Framework 4.5 or later installed in order to run PostSharp 4.0." );
                return false;
            }

            // Extraction runs before any tool path is resolved. Its failure ends Execute with
            // false.
            if ( !this.buildToolsHelper.Extract( cancellationToken ) )
            {
                return false;
            }

            // Computed here because GetCommandLineArguments reads the field once an argument list
            // is built.
            this.mustInstallVsix = this.GetMustInstallVsix();

            // Check architecture
            string toolPath;
            switch ( this.ProcessorArchitecture?.ToLowerInvariant() )
            {
                case null:
                case "x86":
                case "":

                    break;

                case "x64":

                    if ( !IsWow64() && !IsAmd64() )
                    {
                        this.logger.LogError( "Cannot build x64 projects on a 32-bit operating system." );
                        return false;
                    }

                    break;

                default:
                    this.logger.LogError( "Invalid value for task property TargetPlatform. Valid values are: 'x86', 'x64',  ''." );

                    return false;
            }

            // Caller-supplied keys win for these three entries.
            if ( !this.Properties.ContainsKey( "ProgramDataDirectory" ) && this.ProgramDataDirectory != null )
            {
                this.Properties["ProgramDataDirectory"] = this.ProgramDataDirectory;
            }

            if ( !this.Properties.ContainsKey( "ToolDirectory" ) && this.ToolDirectory != null )
            {
                this.Properties["ToolDirectory"] = this.ToolDirectory;
            }

            if ( !this.Properties.ContainsKey( "VsixVersion" ) && this.VsixVersion != null )
            {
                this.Properties["VsixVersion"] = this.VsixVersion;
            }


            // Unlike the entries above, this always overwrites any caller value.
            this.Properties["IntermediateDirectory"] = this.IntermediateDirectory;

            if ( this.Properties == null )
            {
                this.Properties = new Dictionary<string, string>();
            }

            // The builder's result becomes a project property, so it reaches the tool through the
            // generated postsharp.config.
            this.Properties["InstalledFrameworksFilePath"] = new InstalledFrameworksFileBuilder( this ).Build( cancellationToken );

            toolPath = this.buildToolsHelper.GetToolPath( this.UsePipeServer, this.ProcessorArchitecture );

            // The tool's config is "<toolPath>.config", and MergeAppConfig reads dependencies.txt
            // from the same directory.
            if ( !this.MergeAppConfig( toolPath + ".config" ) )
            {
                return false;
            }

            logger.LogVerbose( isProcessUnattendedLog );

            // This runs after MergeAppConfig, which saw the earlier UsePipeServer value.
            if ( this.UsePipeServer && isProcessUnattended )
            {
                logger.LogVerbose( "PostSharp pipe server disabled because the build is unattended." );
                this.UsePipeServer = false;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Initial count 0 and maximum 1: the tool sees the semaphore signalled only after
            // cancellation releases it.
            var cancelSemaphore = new Semaphore( 0, 1, this.cancellationSemaphoreName );
            // Disposing the registration when the block ends stops a late cancellation from
            // releasing the semaphore after the tool is done.
            using ( cancellationToken.Register( () => cancelSemaphore.Release() ) )
            {
                if ( this.UsePipeServer )
                {
                    var client = new PipeClient( this.logger, toolPath, this.ProcessorArchitecture, this.PipeTimeout );
                    // The pipe route sends the raw argument list, without the reordering and
                    // joining done by GenerateCommandLineArgs.
                    this.ExitCode = client.Execute( this.GetCommandLineArguments().ToArray(), cancellationToken );
                }
                else
                {
                    // Resolved again so the path matches the current UsePipeServer value, which
                    // may have been cleared above for unattended processes.
                    toolPath = this.buildToolsHelper.GetToolPath( this.UsePipeServer, this.ProcessorArchitecture );

                    int exitCode;

                    // The ToolsFramework decides the route: .NETCoreApp tools run under dotnet.exe
                    // in one attempt, and anything else runs as an executable with up to three
                    // attempts.
                    if ( NuGetFramework.Parse( ToolsFramework ).Framework == FrameworkConstants.FrameworkIdentifiers.NetCoreApp )
                    {
                        // For .NET Core projects, compiler's deps.json must be generated (if not available) in 
                        // an attempt to resolve assemblies with the original executable directory. Resolution through
                        // obj/Debug* relies on probing paths which is not guaranteed.
                        var targetFramework = NuGetFramework.Parse( this.TargetFramework, DefaultFrameworkNameProvider.Instance );

                        if ( targetFramework == null )
                        {
                            this.Logger.LogError( "Unable to start PostSharp due to invalid target framework: " + this.TargetFramework );
                            return false;
                        }

                        var netCoreCliHelper = new NetCoreCliHelper( this );

                        if ( !netCoreCliHelper.GetToolsRuntimeVersion( cancellationToken, out NuGetVersion netCoreSdkVersion, out string netCoreSdkPath ) )
                        {
                            this.logger.LogError( "Unable to start PostSharp due to previous error encountered while determining .NET Core runtime version." );
                            return false;
                        }

                        netCoreCliHelper.CheckSdkVersionCompatibility();

                        // Override framework moniker to correspond the resolved SDK version
                        var overrideFramework = new NuGetFramework( FrameworkConstants.FrameworkIdentifiers.NetCoreApp, new Version( netCoreSdkVersion.Major, netCoreSdkVersion.Minor ) );
                        var overrideFrameworkMoniker = overrideFramework.ToString();
                        this.logger.LogVerbose( "Overriding property: NativeFrameworkMoniker={0}", overrideFrameworkMoniker );
                        this.Properties["NativeFrameworkMoniker"] = overrideFrameworkMoniker;

                        // Make sure expected compiler dependencies are available by building fallback directory.
                        string toolDir = Path.GetDirectoryName( toolPath );
                        var restorer = new BuildTimeDependencyRestorer( this );

                        // The restore must finish before deps.json generation, which is given
                        // BuildTimeDependencyDirectory.
                        if ( !restorer.Restore( "dotnet.exe", toolDir, targetFramework, cancellationToken ) )
                        {
                            this.logger.LogError( "Unable to start PostSharp due to previous error encountered while creating fallback package directory." );
                            return false;
                        }

                        string toolNamePrefix = buildToolsHelper.GetToolDepsPath( this.UsePipeServer, this.ProcessorArchitecture );
                        var depsJsonBuilder = new DepsJsonBuilder( this );

                        // The first flag decides whether Execute can continue and which
                        // runtimeconfig.json is used. The second decides whether the generated or
                        // the original deps.json is used.
                        var (depsJsonGenerated, compilerDepsJsonGenerated) = depsJsonBuilder.Generate( toolNamePrefix, netCoreSdkPath, overrideFramework, targetFramework, this.BuildTimeDependencyDirectory );

                        if ( !depsJsonGenerated )
                        {
                            this.logger.LogError( "Unable to start PostSharp due to previous error encountered while generating compiler's deps.json." );
                            return false;
                        }

                        // Hard-link each .dll and .pdb of the tools directory, except the PostSharp.MSBuild ones,
                        // into the intermediate directory, from which the compiler is run.
                        // A hard link is preferred over copy so that the files always match the ones in the tools directory
                        // and helps reduce disk space wastage.
                        string compilerPath = Path.Combine( this.IntermediateDirectory, Path.GetFileName( toolPath ) );
                        foreach ( var file in Directory.EnumerateFiles( toolDir ) )
                        {
                            // The test is case-sensitive, so ".DLL" files are not linked.
                            if ( ( file.EndsWith( ".dll" ) || file.EndsWith( ".pdb" ) ) && !file.Contains( "PostSharp.MSBuild" ) )
                            {
                                // When IntermediateDirectory is absolute, Path.Combine drops the
                                // current directory and the absolute path is used as is.
                                var destinationPath = Path.Combine( Environment.CurrentDirectory, this.IntermediateDirectory, Path.GetFileName( file ) );

                                FileSystemHardLink.Create( file, destinationPath );
                            }
                        }

                        // Hard-link the runtimeconfig.json and deps.json into the intermediate directory,
                        // using the compiler's original files when none were generated.
                        var compilerAssemblyName = Path.GetFileNameWithoutExtension( toolPath );

                        if ( depsJsonGenerated )
                        {
                            var runtimeConfigDestinationPath = Path.Combine( Environment.CurrentDirectory, this.IntermediateDirectory, compilerAssemblyName + ".runtimeconfig.json" );
                            logger.LogDiagnosticMessage( $"Using generated runtimeconfig.json: {depsJsonBuilder.GetRuntimeConfigPath()}" );
                            FileSystemHardLink.Create( depsJsonBuilder.GetRuntimeConfigPath(), runtimeConfigDestinationPath );
                        }
                        else
                        {
                            var compilerRuntimeConfigPath = Path.Combine( Path.GetDirectoryName( toolPath ), compilerAssemblyName + ".runtimeconfig.json" );
                            var runtimeConfigDestinationPath = Path.Combine( Environment.CurrentDirectory, this.IntermediateDirectory, compilerAssemblyName + ".runtimeconfig.json" );

                            logger.LogDiagnosticMessage( $"Using original runtimeconfig.json: {compilerRuntimeConfigPath}" );
                            FileSystemHardLink.Create( compilerRuntimeConfigPath, runtimeConfigDestinationPath );
                        }

                        if ( compilerDepsJsonGenerated )
                        {
                            var depsJsonDestinationPath = Path.Combine( Environment.CurrentDirectory, this.IntermediateDirectory, compilerAssemblyName + ".deps.json" );
                            logger.LogDiagnosticMessage( $"Using generated deps.json: {depsJsonBuilder.GetDepsJsonPath()}" );
                            FileSystemHardLink.Create( depsJsonBuilder.GetDepsJsonPath(), depsJsonDestinationPath );
                        }
                        else
                        {
                            var compilerDepsJsonPath = Path.Combine( Path.GetDirectoryName( toolPath ), compilerAssemblyName + ".deps.json" );
                            var depsJsonDestinationPath = Path.Combine( Environment.CurrentDirectory, this.IntermediateDirectory, compilerAssemblyName + ".deps.json" );

                            logger.LogDiagnosticMessage( $"Using original deps.json: {compilerDepsJsonPath}" );
                            FileSystemHardLink.Create( compilerDepsJsonPath, depsJsonDestinationPath );
                        }
                        
                        // Called with the defaults, so this route never passes /allowrecovery or
                        // /noavdet.
                        var commandLine = this.GenerateCommandLineArgs();
                        // The result looks like: --fx-version 3.1.22 [ToolsRuntimeOptions]
                        // "<compilerPath>" <tool arguments>. --fx-version pins the runtime to the
                        // version found above.
                        var args = new List<string>( 8 )
                        {
                            "--fx-version",
                            netCoreSdkVersion.ToNormalizedString()
                        };

                        if ( !string.IsNullOrEmpty( ToolsRuntimeOptions ) )
                        {
                            args.Add( ToolsRuntimeOptions );
                        }

                        args.Add( "\"" + compilerPath + "\"" );
                        args.Add( commandLine );

                        // False here means the process could not be run or awaited, and Execute
                        // stops. A nonzero exit code is only logged and is judged at the end.
                        if ( !ToolInvocationHelper.InvokeTool(
                                    logger,
                                    "dotnet.exe",
                                    string.Join( " ", args ),
                                    null,
                                    cancellationToken,
                                    out exitCode ) )
                        {
                            return false;
                        }

                        if ( exitCode != 0 )
                        {
                            this.logger.LogMessage( "The process {0} exited with code {1}.", "dotnet.exe", exitCode );
                        }
                    }
                    else
                    {
                        bool hasDisabledAntivirusDetection = false;

                        // Execute the slow compiler.
                        exitCode = -1;
                        // Each attempt rebuilds the arguments and rewrites the project file. For
                        // example, if attempt 1 returns AntivirusDetectedErrorCode, attempt 2
                        // passes /allowrecovery and /noavdet, and an exit code of 0 then ends the
                        // loop.
                        for ( var i = 1; i <= 3; i++ )
                        {
                            // i < 3 means the third and last attempt runs without /allowrecovery.
                            // Once the antivirus code has been seen, every later attempt passes
                            // /noavdet.
                            var commandLine = this.GenerateCommandLineArgs( i < 3, hasDisabledAntivirusDetection );

                            if ( !ToolInvocationHelper.InvokeTool( this.logger, toolPath, commandLine, null,
                                cancellationToken, out exitCode ) )
                            {
                                return false;
                            }

                            if ( exitCode == IntermittentRuntimeFailureErrorCode )
                            {
                                this.logger.LogWarning(
                                    "Encountered intermittent runtime failure... attempting to restart." );
                            }
                            else if ( exitCode == AntivirusDetectedErrorCode )
                            {
                                hasDisabledAntivirusDetection = true;
                                this.logger.LogWarning(
                                    "Encountered antivirus detection error code... attempting to restart with detection disabled." );
                                this.logger.LogWarning( $"Please consider adding an exception rule for \"{toolPath}\"." );
                            }
                            else
                            {
                                if ( exitCode != 0 )
                                {
                                    this.logger.LogMessage( "The process {0} exited with code {1}.", toolPath, exitCode );
                                }

                                // As long as the exit code does not ask for a restart, we're done here.
                                break;
                            }
                        }
                    }

                    // If all three attempts returned a restart code, the last attempt's code is
                    // kept and the build fails unless IgnoreError is set.
                    this.ExitCode = exitCode;
                }

                // Checked after either route, including the pipe route.
                if ( this.ExitCode == InvalidNetFrameworkRuntimeErrorCode )
                {
                    this.logger.LogError( "Unable to detect compatible .NET Framework runtime version to execute PostSharp. Please make sure .NET Framework 4.7.1 or later is installed on the machine." );
                }
            }

            return this.IgnoreError || this.ExitCode == 0;
        }

        /// <summary>
        /// Returns one string. Arguments that are /config or /path, plus the value after each, go
        /// into the first builder; an argument starting with "@" never does. For example, [in.dll,
        /// cfg, /NoLogo, /config, app.config, /cancel:x] gives "/config app.config" first and
        /// "in.dll cfg /NoLogo /cancel:x" after it. The recovery and antivirus switches are
        /// appended to the first builder, after the pairs.
        /// </summary>
        private string GenerateCommandLineArgs( bool allowIntermittentFailureRecovery = false,
                                                bool disableAntivirusDetection = false )
        {
            var arguments = new CommandLineBuilder();

            // The /config and /path arguments and their values go first; the other arguments follow.
            var unscrambledArguments = new CommandLineBuilder();
            var argumentIsUri = false;

            foreach ( var argument in this.GetCommandLineArguments() )
            {
                var argIsUri = string.Equals( argument, "/config", StringComparison.OrdinalIgnoreCase ) ||
                               string.Equals( argument, "/path", StringComparison.OrdinalIgnoreCase );

                if ( ( !argIsUri && !argumentIsUri ) || argument.StartsWith( "@" ) )
                {
                    unscrambledArguments.Append( argument );
                }
                else
                {
                    arguments.Append( argument );
                }

                // Remembers whether this argument was /config or /path, so the next argument, its
                // value, is routed the same way.
                argumentIsUri = argIsUri;
            }

            if ( allowIntermittentFailureRecovery )
            {
                arguments.Append( "/allowrecovery" );
            }

            if ( disableAntivirusDetection )
            {
                arguments.Append( "/noavdet" );
            }

            var argumentString = arguments.ToString( separator: " ", scramble: true );
            var unscrambledArgumentString = unscrambledArguments.ToString( separator: " ", scramble: true );

            return $"{argumentString} {unscrambledArgumentString}";
        }

        

        /// <summary>
        /// Walks from ProjectDirectory up to the root. Path.GetDirectoryName returns null at the
        /// root, which ends the loop. Inserting at index 0 puts outer files first. For example,
        /// configs in C:\a and C:\a\b give [C:\a\postsharp.config, C:\a\b\postsharp.config]. The
        /// explicit Projects follow in their own order.
        /// </summary>
        private List<string> GetProjects()
        {
            var projects = new List<string>();

            if ( this.ProjectDirectory != null )
            {
                string directory = this.ProjectDirectory;

                while ( directory != null )
                {
                    string file = Path.Combine( directory, "postsharp.config" );

                    if ( File.Exists( file ) )
                    {
                        projects.Insert( 0, file );
                    }

                    directory = Path.GetDirectoryName( directory );
                }
            }

            if ( this.Projects != null )
            {
                foreach ( var project in this.Projects )
                {
                    projects.Add( project );
                }
            }

            return projects;
        }

        /// <summary>
        /// Doubles every brace. For example, "a{b}" becomes "a{{b}}". It is applied to property
        /// values and item values, but not to metadata or Using file paths.
        /// </summary>
        private static string EscapeProjectAttribute( string value )
        {
            return value.Replace( "{", "{{" ).Replace( "}", "}}" );
        }

        /// <summary>
        /// Builds the project document in this order: non-blank properties, reference items,
        /// add-ins, then project files. It writes the document to
        /// IntermediateDirectory\postsharp.config, creating the directory if needed, and returns
        /// the full path. Each call overwrites the file.
        /// </summary>
        private string CreateProjectFile()
        {
            var projectDocument = new XDocument(
              new XElement( XName.Get( "Project", "http://schemas.postsharp.org/1.0/configuration" ),
                            new XAttribute( "OverridesDefaultProject", "true" ) ) );

            if ( this.ProjectDirectory != null )
            {
                projectDocument.Root.SetAttributeValue( "ReferenceDirectory", this.ProjectDirectory );
            }

            if ( this.Properties != null )
            {
                foreach ( var property in this.Properties )
                {
                    // Properties whose value is null or whitespace are left out entirely, for
                    // example an unset IntermediateDirectory.
                    if ( !string.IsNullOrWhiteSpace( property.Value ) )
                    {
                        projectDocument.Root.Add(
                          new XElement(
                            XName.Get( "Property", "http://schemas.postsharp.org/1.0/configuration" ),
                            new XAttribute( "Name", property.Key ),
                            new XAttribute( "Value", EscapeProjectAttribute( property.Value ) ) ) );
                    }
                }
            }

            foreach ( var item in this.GetItems() )
            {
                var xmlElement = new
                  XElement(
                  XName.Get( "Item", "http://schemas.postsharp.org/1.0/configuration" ) );

                xmlElement.SetAttributeValue( "Name", item.Key );
                xmlElement.SetAttributeValue( "Value", EscapeProjectAttribute( item.Value.Value ) );

                foreach ( var metadata in item.Value.Metadata )
                {
                    // Metadata is written after Name and Value, so a metadata key of either name
                    // replaces that attribute.
                    xmlElement.SetAttributeValue( metadata.Key, metadata.Value );
                }

                projectDocument.Root.Add( xmlElement );
            }

            if ( this.AddIns != null )
            {
                foreach ( var addIn in this.AddIns )
                {
                    projectDocument.Root.Add(
                      new XElement( XName.Get( "Using", "http://schemas.postsharp.org/1.0/configuration" ),
                                    new XAttribute( "File", addIn ) ) );
                }
            }

            foreach ( var projectPath in this.GetProjects() )
            {
                projectDocument.Root.Add( new XElement( XName.Get( "Using", "http://schemas.postsharp.org/1.0/configuration" ), new XAttribute( "File", projectPath ) ) );
            }

            // Write the configuration file.
            string configurationPath = Path.GetFullPath( Path.Combine( this.IntermediateDirectory, "postsharp.config" ) );
            var configuration = projectDocument.ToString();
            this.Logger.LogVerbose( "Generated the following project file in " + configurationPath + ":\n" + configuration );

            if ( !Directory.Exists( this.IntermediateDirectory ) )
            {
                Directory.CreateDirectory( this.IntermediateDirectory );
            }

            File.WriteAllText( configurationPath, configuration );

            return configurationPath;
        }

        /// <summary>
        /// Builds the argument list in a fixed order: input assembly, generated project file,
        /// switches, then /config, /buildId, /appDomainKey and /path pairs, and /cancel: last. Each
        /// name and its value are separate entries, which GenerateCommandLineArgs depends on to
        /// keep the pairs together. Calling it writes the project file as a side effect.
        /// </summary>
        private List<string> GetCommandLineArguments()
        {
            var arguments = new List<string> { this.InputAssembly };

            // The project file is written now, on every call, so property changes made before this
            // call reach the tool.
            var configurationFile = this.CreateProjectFile();
            arguments.Add( configurationFile );

            if ( this.AllowRemoteExecution )
            {
                arguments.Add( "/AllowRemote" );
            }

            if ( this.NoLogo )
            {
                arguments.Add( "/NoLogo" );
            }

            if ( this.AttachDebugger )
            {
                arguments.Add( "/Attach" );
            }

            if ( this.mustInstallVsix )
            {
                arguments.Add( "/InstallVsx" );
            }

            if ( !string.IsNullOrEmpty( this.License ) )
            {
                arguments.Add( string.Format( "/L:{0}", CleanLicenseString( this.License ) ) );
            }

            if ( !string.IsNullOrEmpty( this.CompatibilityLevel ) )
            {
                arguments.Add( string.Format( "/C:{0}", this.CompatibilityLevel ) );
            }


            if ( this.TraceCategories != null )
            {
                foreach ( var traceCategory in this.TraceCategories )
                {
                    string cleanCat = traceCategory.Trim( trimmableChars );
                    arguments.Add( string.Format( "/T:{0}", cleanCat ) );
                }
            }

            if ( this.FailOnUnexpectedMessage )
            {
                arguments.Add( "/u" );
            }

            if ( this.ExpectedMessages != null )
            {
                foreach ( var s in this.ExpectedMessages )
                {
                    this.logger.LogVerbose( "Message {{{0}}} will be expected.", s.Trim( trimmableChars ) );

                    arguments.Add( string.Format( "/E:{0}", s.Trim( trimmableChars ) ) );
                }
            }

            if ( this.DisabledMessages != null )
            {
                foreach ( var s in this.DisabledMessages )
                {
                    arguments.Add( string.Format( "/D:{0}", s.Trim( trimmableChars ) ) );
                }
            }

            if ( this.EscalatedMessages != null )
            {
                foreach ( var s in this.EscalatedMessages )
                {
                    arguments.Add( string.Format( "/S:{0}", s.Trim( trimmableChars ) ) );
                }
            }

            if ( !string.IsNullOrEmpty( this.MetricsFile ) )
            {
                arguments.Add( string.Format( "/M:{0}", this.MetricsFile ) );
            }

            if ( !string.IsNullOrEmpty( this.hostAppConfig ) )
            {
                arguments.Add( string.Format( "/config" ) );
                arguments.Add( this.hostAppConfig );
            }

            if ( this.UsePipeServer )
            {
                if ( !string.IsNullOrEmpty( this.SolutionBuildId ) )
                {
                    arguments.Add( "/buildId" );
                    arguments.Add( this.SolutionBuildId );
                }

                if ( !string.IsNullOrEmpty( this.AppDomainKey ) )
                {
                    arguments.Add( "/appDomainKey" );
                    arguments.Add( this.AppDomainKey );
                }
            }

            if ( this.StartupPath != null )
            {
                foreach ( var path in this.StartupPath )
                {
                    // Blank entries, including directories Path.GetDirectoryName returned as null
                    // or empty, produce no /path pair.
                    if ( !string.IsNullOrWhiteSpace( path ) )
                    {
                        arguments.Add( "/path" );
                        arguments.Add( path );
                    }
                }
            }

            // The tool opens the semaphore Execute created under this name.
            arguments.Add( "/cancel:" + this.cancellationSemaphoreName );

            return arguments;
        }

        /// <summary>
        /// Removes every whitespace character, including inner ones. For example, "AB CD\n" becomes
        /// "ABCD". Non-whitespace characters keep their order.
        /// </summary>
        private static string CleanLicenseString( string s )
        {
            var builder = new System.Text.StringBuilder( s.Length );

            foreach ( var c in s )
            {
                if ( !char.IsWhiteSpace( c ) )
                {
                    builder.Append( c );
                }
            }

            return builder.ToString();
        }
    }
}
