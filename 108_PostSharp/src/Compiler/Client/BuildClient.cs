namespace PostSharp.Compiler.Client
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.Versioning;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;
    using Microsoft.Build.Utilities;
    using Microsoft.Win32;
    using PostSharp.Compiler.Client.Pipe;
    using PostSharp.HQ.Vsx;
    using PostSharp.Sdk.Utilities;
    using Encoding = System.Text.Encoding;

    /// <summary>
    /// Main class of the compilation client. This class is invoked by the MSBuild build task.
    /// </summary>
    public sealed class BuildClient
    {
        private readonly ILogger logger;

        string binDirectory;

        bool mustInstallVsix;

        private static readonly char[] trimmableChars = new[] { ' ', '\t', '\f', '\n', '\r' };

        private static readonly bool isProcessUnattended;
        private static readonly string isProcessUnattendedLog;


        public BuildClient( ILogger logger )
        {
            this.logger = logger;
            this.PipeTimeout = (int) TimeSpan.FromMinutes( 10 ).TotalMilliseconds;
            this.MutexTimeout = (int) TimeSpan.FromMinutes( 10 ).TotalMilliseconds;
            this.Properties = new Dictionary<string, string>();
            this.TraceCategories = new List<string>();
            this.ExpectedMessages = new List<string>();
            this.DisabledMessages = new List<string>();
            this.EscalatedMessages = new List<string>();
            this.ProgramDataDirectory = FileSystemHelper.GetProgramDataDirectory();
            this.ToolDirectory = Path.Combine( this.ProgramDataDirectory, "4.3.11.0" );
        }

        #region MSBuild properties bound to the build task.

        /// <summary>
        /// Path to the input assemblies.
        /// </summary>
        /// <remarks>
        /// <para>Currently only one input assembly is supported by the build system, which describes
        /// that list that is submitted to the server.</para>
        /// <para>The list of input assemblies is a combination of <see cref="BuildClient.InputAssembly"/>
        /// and <see cref="BuildClient.Projects"/>.</para>    
        /// </remarks>
        public string InputAssembly { get; set; }

        /// <summary>
        /// Path to the directory where PostSharp expects to find the references to the input assemblies.
        /// </summary>
        public string InputReferenceDirectory { get; set; }

        /// <summary>
        /// Path to the bootstrapper executable.
        /// </summary>
        public string BootstrapperFile { get; set; }

        /// <summary>
        /// Parameters to the bootstrapper.
        /// </summary>
        public string BootstrapperArguments { get; set; }

        /// <summary>
        /// Path to optional configuration files. Items must be absolute paths.
        /// </summary>
        /// <remarks>
        /// <para>The initial value is an array of configuration files.</para>
        /// <para>Configuration files of the list, if there are several, are successively merged on the client side before being submitted 
        /// to the server.</para>
        /// </remarks>
        public string[] Projects { get; set; }

        /// <summary>
        /// Dictionary of values to be substituted into the configuration.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Enable trace categories.
        /// </summary>
        public List<string> TraceCategories { get; set; }
        
        /// <summary>
        /// Disable logo.
        /// </summary>
        public bool NoLogo { get; set; }

        /// <summary>
        /// Attach a debugger to the server.
        /// </summary>
        public bool AttachDebugger { get; set; }

        /// <summary>
        /// Attach a debugger to the client.
        /// </summary>
        public bool ClientAttachDebugger { get; set; }

        /// <summary>
        /// Disables Reflection metadata', i.e. <c>System.Reflection</c>.
        /// </summary>
        [Obsolete]
        public bool DisableReflection { get; set; }

        /// <summary>
        /// Disables .NET Framework System Binding Policies, i.e. '<c>&lt;bindingRedirect oldVersion="X.X.X.X" newVersion="Y.Y.Y.Y" &gt;'
        /// which redirect assemblies of the Framework to a newer version. 
        /// </summary>
        public bool DisableSystemBindingPolicies { get; set; }

        /// <summary>
        /// Type of host used to invoke PostSharp.
        /// </summary>
        public HostKind Host { get; set; }

        /// <summary>
        /// Pipe timeout, in milliseconds. Used only when <see cref="BuildClient.Host"/> is
        /// <see cref="HostKind.PipeServer"/>. 
        /// </summary>
        public int PipeTimeout { get; set; }

        /// <summary>
        /// Mutex global timeout, in milliseconds.
        /// </summary>
        public int MutexTimeout { get; set; }

        /// <summary>
        /// License string.
        /// </summary>
        public string License { get; set; }

        /// <summary>
        /// Additional plug-ins to load.
        /// </summary>
        public string[] AddIns { get; set; }

        /// <summary>
        /// Project directory.
        /// </summary>
        public string ProjectDirectory { get; set; }

        /// <summary>
        /// Platform ('4.0-x86' or '4.0-x64').
        /// </summary>
        public string TargetPlatform { get; set; }

        /// <summary>
        /// Compatibility level to be used.
        /// </summary>
        public string CompatibilityLevel { get; set; }

        /// <summary>
        /// Gets or sets the name of a file containing metric results.
        /// </summary>
        public string MetricsFile { get; set; }

        /// <summary>
        /// Gets or sets the list of additional assembly binding policies file to merge
        /// into the app.config file before running PostSharp.
        /// </summary>
        public string[] HostConfigurationFiles { get; set; }

        /// <summary>
        /// Path to an archive such as the PostSharp installer (that contains the executables
        /// and modules of PostSharp).
        /// </summary>
        public string ArchiveFile { get; set; }

        /// <summary>
        /// Determines whether this project requires PostSharp Tools for Visual Studio.
        /// </summary>
        public bool RequiresVsix { get; set; }

        public bool AllowRemoteExecution { get; set; }

        /// <summary>
        /// An arbitrary identifier that allows MSBuild to recognize project that belong to the same solution.
        /// </summary>
        public string SolutionBuildId { get; set; }
        #endregion

        #region MSBuild properties bound to the build task – unlikely to change

        /// <summary>
        /// Gets the exit code of the tool.
        /// </summary>
        public int ExitCode { get; private set; }

        /// <summary>
        /// Indicates whether errors or warnings should be taken into account.
        /// </summary>
        public bool IgnoreError { get; set; }

        /// <summary>
        /// List of messages that are expected from the weaver process.
        /// </summary>
        public List<string> ExpectedMessages { get; set; }

        /// <summary>
        /// List of messages that should be not displayed.
        /// </summary>
        public List<string> DisabledMessages { get; set; }


        /// <summary>
        /// List of messages that should be escalated to another .NET log level.
        /// </summary>
        public List<string> EscalatedMessages { get; set; }

        /// <summary>
        /// Indicates whether an unexpected message results in an error.
        /// </summary>
        public bool FailOnUnexpectedMessage { get; set; }
        #endregion

        #region MSBuild properties bound to the build task – automatically set.

        /// <summary>
        /// Directory containing PostSharp binaries.
        /// </summary>
        public string ToolDirectory { get; set; }

        /// <summary>
        /// Directory containing PostSharp shared state.
        /// </summary>
        public string ProgramDataDirectory { get; set; }

        /// <summary>
        /// An AppDomain key identifying the MSBuild project to the PostSharp tool.
        /// </summary>
        public string AppDomainKey { get; set; }
        #endregion

        /// <summary>
        /// Gets the file name of the comyputation engine to run. This can be either
        /// the bootstrapper or the engine itself.
        /// </summary>
        /// <returns></returns>
        string GenerateFullPathToTool()
        {
            if ( !string.IsNullOrEmpty( this.BootstrapperFile ) )
                return this.BootstrapperFile;
            else
                return this.GenerateFullPathToToolCore();
        }

        /// <summary>
        /// Gets the directory where the computation engine is installed.
        /// </summary>
        /// <returns></returns>
        string GeneratePathToToolCoreDirectory()
        {
            string toolPath;
            if ( this.ToolDirectory != null )
            {
                toolPath = this.binDirectory;
            }
            else
            {
                toolPath = Path.GetFullPath( Path.GetDirectoryName( typeof( BuildClient ).Assembly.Location ) );
            }

            return toolPath;
        }

        /// <summary>
        /// Gets the file name of the native computation engine.
        /// </summary>
        /// <returns></returns>
        string GenerateFullPathToToolCore()
        {
            string path = this.GeneratePathToToolCoreDirectory();
            string tool = this.GetToolName();

            return Path.Combine( path, tool );
        }

        private static bool IsAmd64()
        {
            return Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITECTURE" ) == "AMD64";

        }

        private static bool IsWow64()
        {
            return
                Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITECTURE" ) == "x86" &&
                Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITEW6432" ) == "AMD64";
        }

        bool InitializeBinDirectory( string archivePath, CancellationToken cancellationToken )
        {
            if ( string.IsNullOrWhiteSpace( this.ToolDirectory ) )
            {
                throw new ArgumentException( "The ToolDirectory property has not been specified." );
            }

            var installationDirectory = Path.GetFullPath( this.ToolDirectory );
            var directlyInstalledFile = Path.Combine( installationDirectory, "PostSharp.Compiler.Engine.dll" );

            if ( File.Exists( Path.GetFullPath( directlyInstalledFile ) ) )
            {
                this.logger.LogVerbose( "File \"{0}\" already exists, we are using pre-extracted distribution.", directlyInstalledFile );
                this.binDirectory = installationDirectory;
                return true;
            }

            this.binDirectory = Path.Combine( installationDirectory, string.Format( "bin.{0}", "Release" ) );
            var extractedFile = Path.Combine( this.binDirectory, "PostSharp.Compiler.Engine.dll" );

            if ( File.Exists(Path.GetFullPath( extractedFile ) ))
            {
                this.logger.LogVerbose( "File \"{0}\" already exists, no need to extract PostSharp tools.", extractedFile );
                return true;
            }
            
            if (string.IsNullOrWhiteSpace(archivePath))
            {
                throw new ArgumentException("The ArchivePath property has not been specified.");
            }

            using ( new MyGlobalLockHelper( this.logger, this.ProgramDataDirectory ).AcquireExclusiveAccess( cancellationToken, TimeSpan.FromMilliseconds( this.MutexTimeout ), Path.GetFullPath( installationDirectory ) ) )
            {
                if ( !File.Exists( Path.GetFullPath( extractedFile ) ) )
                {
                    this.logger.LogMessage( "File \"{0}\" does not exist, starting to extract PostSharp tools.", extractedFile );

                    // Ensure that the destination directory exists.
                    if ( !Directory.Exists( installationDirectory ) )
                    {
                        this.logger.LogMessage( "Output directory \"{0}\" does not exist, creating it.", installationDirectory );
                        Directory.CreateDirectory( installationDirectory );
                    }

                    // Build the 7-zip command line.
                    var commandLine = new CommandLineBuilder();
                    commandLine.Append( "-o\"{0}\"", installationDirectory );
                    commandLine.Append( "-y" );


                    // Extract the installer
                    cancellationToken.ThrowIfCancellationRequested();

                    if ( !ToolInvocationHelper.InvokeTool( this.logger, archivePath, commandLine.ToString(), Path.GetDirectoryName( archivePath ) ) )
                    {
                        return false;
                    }
                }
                else
                {
                    this.logger.LogVerbose( "File \"{0}\" already exists, no need to extract PostSharp tools.", extractedFile );

                }
            }

            return true;
        }
        

        static BuildClient()
        {
            isProcessUnattended = ProcessUtilities.DetectUnattendedProcess( out isProcessUnattendedLog );

        }

        bool GetMustInstallVsix()
        {
            if ( !this.RequiresVsix )
            {
                return false;
            }
            else if ( isProcessUnattended )
            {
                this.logger.LogVerbose( "Don't install PostSharp Tools for Visual Studio because the build is unattended." );
                return false;
            }
            else
            {
                var vsix = new VsxUtilities();

                if ( vsix.MustInstallVsx() )
                {
                    return true;
                }

                string[] installedVersions;
                if ( !vsix.CheckInstalledVsxVersions( "4.3.11.0", out installedVersions ) )
                {
                    this.logger.LogWarning(
                        "The version of PostSharp Tools for Visual Studio ({1}) is older than the version of the PostSharp NuGet package in this project ({0}).",
                        "4.3.11.0",
                        string.Join(", ", installedVersions));
                }

                return false;
            }
        }

        #region Merge App.Config

        private static string FormatHex(byte[] hash)
        {
            StringBuilder builder = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < 8; i++)
            {
                byte b = hash[i];
                builder.AppendFormat("{0:x2}", b);
            }
            return builder.ToString();
        }
        
        private string hostAppConfig;

        private bool MergeAppConfig( string sourceFile )
        {
            if ( this.HostConfigurationFiles == null || this.HostConfigurationFiles.Length == 0 )
            {
                this.hostAppConfig = sourceFile;
                return true;
            }

            string outputDirectory = Path.Combine( Path.GetTempPath(), "PostSharp" );
            this.logger.LogMessage( "Merging assembly binding policy files." );

            StringBuilder hashBuilder = new StringBuilder( Path.GetFullPath( sourceFile ).ToLowerInvariant() );

            DateTime sourceTimeStamp = File.GetLastWriteTimeUtc( sourceFile );

            foreach ( string file in this.HostConfigurationFiles )
            {
                hashBuilder.Append( ';' );
                hashBuilder.Append( Path.GetFullPath( file ).ToLowerInvariant() );

                if ( !File.Exists( file ) )
                {
                    this.logger.LogError( "File {0} does not exist.", file );
                    return false;
                }

                DateTime localTimeStamp = File.GetLastWriteTimeUtc( file );
                this.logger.LogVerbose( "File '{0}' has been modified on {1}.", file, localTimeStamp );

                if ( localTimeStamp > sourceTimeStamp )
                {
                    sourceTimeStamp = localTimeStamp;
                }
            }

            if ( !Directory.Exists( outputDirectory ) )
            {
                Directory.CreateDirectory( outputDirectory );
            }

            using ( MD5Managed hash = new MD5Managed() )
                this.hostAppConfig = Path.Combine( outputDirectory,
                                                 FormatHex(
                                                     hash.ComputeHash(
                                                         Encoding.UTF8.GetBytes( hashBuilder.ToString() ) ) ) +
                                                 Path.GetExtension( sourceFile ) );


            if ( File.Exists( this.hostAppConfig ) )
            {
                this.logger.LogVerbose( "Found merge file '{0}'.", this.hostAppConfig );
                DateTime mergedTimeStamp = File.GetLastWriteTimeUtc( this.hostAppConfig );
                this.logger.LogVerbose( "Merge file has been modified on {0}.", mergedTimeStamp );
                if ( mergedTimeStamp >= sourceTimeStamp )
                {
                    this.logger.LogVerbose( "Policy binding merging skipped because '{0}' is up to date.", this.hostAppConfig );
                    return true;
                }
                else
                {
                    this.logger.LogVerbose( "Merge file '{0}' is not up to date.", this.hostAppConfig );
                }
            }
            else
            {
                this.logger.LogVerbose( "Merge file '{0}' was not found.", this.hostAppConfig );
            }
            
            var nameTable = new NameTable();
            var namespaceManager = new XmlNamespaceManager( nameTable );
            namespaceManager.AddNamespace( "a", "urn:schemas-microsoft-com:asm.v1" );

            XmlDocument baseDocument = new XmlDocument( nameTable );
            baseDocument.XmlResolver = null;
            baseDocument.Load( sourceFile );

            XmlElement assemblyBindingElement =
                (XmlElement) baseDocument.SelectSingleNode( "/configuration/runtime/a:assemblyBinding", namespaceManager );

            if ( assemblyBindingElement == null )
            {
                this.logger.LogError( "File '{0}' does not contain a node /configuration/runtime/assemblyBinding.",
                                       sourceFile );
                return false;
            }

            foreach ( string file in this.HostConfigurationFiles )
            {
                XmlDocument localDocument = new XmlDocument( nameTable );
                localDocument.XmlResolver = null;
                localDocument.Load( file );

                int count = 0;
                XmlNodeList dependentAssemblies =
                    localDocument.SelectNodes(
                        "/configuration/runtime/a:assemblyBinding/a:dependentAssembly",
                        namespaceManager );
                foreach ( XmlElement element in dependentAssemblies )
                {
                    assemblyBindingElement.AppendChild( baseDocument.ImportNode( element, true ) );

                    count++;
                }


                this.logger.LogVerbose( "Merged {0} dependentAssembly element(s) from {1}.", count, file );
            }

            this.logger.LogVerbose( "Saving merge file '{0}'.", this.hostAppConfig );
            baseDocument.Save( this.hostAppConfig );

            return true;
        }

        #endregion

        /// <summary>
        /// Executes the build.
        /// </summary>
        public bool Execute(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if ( this.ClientAttachDebugger )
            {
                System.Diagnostics.Debugger.Launch();
            }

            // Check mandatory parameter.
            if ( string.IsNullOrWhiteSpace( this.ToolDirectory ) )
            {
                throw new ArgumentException( "The ToolDirectory property has not been specified." );
            }

            if ( string.IsNullOrWhiteSpace( this.TargetPlatform ) )
            {
                throw new ArgumentException( "The TargetPlatform property has not been specified." );
            }

            if ( string.IsNullOrWhiteSpace( this.InputAssembly ) )
            {
                throw new ArgumentException( "The InputAssembly property has not been specified." );
            }


            // Check .NET framework
            Type type = Type.GetType( "System.WeakReference`1", false );
            if ( type == null )
            {
                logger.LogError( "You need to have .NET Framework 4.5 or later installed in order to run PostSharp 4.0." );
                return false;
            }

            if ( !this.InitializeBinDirectory( this.ArchiveFile, cancellationToken ) )
            {
                return false;
            }

            this.mustInstallVsix = this.GetMustInstallVsix();

            // Initialize variables.
            switch ( this.TargetPlatform.ToLowerInvariant() )
            {
                case "4.0-x86":
                    break;
                case "4.0-x64":
                    if (!IsWow64() && !IsAmd64())
                    {
                        logger.LogError("Cannot build x64 projects on a 32-bit operating system.");
                        return false;
                    }
                    break;
                default:
                    logger.LogError(
                        "Invalid value for task property TargetPlatform. Valid values are: '4.0-x86', '4.0-x64'.");
                    return false;
            }

            if ( this.Host == HostKind.Default ) this.Host = HostKind.PipeServer;

            // Add PostSharp shared directory to the environment.
            if (!this.Properties.ContainsKey( "ProgramDataDirectory" ) && this.ProgramDataDirectory != null)
            {
                this.Properties["ProgramDataDirectory"] = this.ProgramDataDirectory;
            }

            // Creates the file of premapped directories if it does not exist.
            this.CreateInstalledFrameworksFile( cancellationToken );

            var fullPathToToolCore = this.GenerateFullPathToToolCore();

            // Merge config files.
            if ( !this.MergeAppConfig( fullPathToToolCore + ".config" ) )
                return false;

            logger.LogVerbose(isProcessUnattendedLog);
            switch ( this.Host )
            {
                case HostKind.PipeServer:
                    if (isProcessUnattended)
                    {
                        this.logger.LogVerbose(
                            "PostSharp pipe server disabled because the build is unattended.");
                        this.Host = HostKind.Native;
                    }
                    break;


                case HostKind.Managed:
                case HostKind.Native:
                    break;

                default:
                    logger.LogError("Invalid value for task property Host. Valid values are: 'Managed', 'Native', 'PipeServer'.");
                    break;
            }

            cancellationToken.ThrowIfCancellationRequested();


            // Is it a pipe client?
            if ( this.Host == HostKind.PipeServer )
            {
                var pipeClient = new PipeClient( this.logger, fullPathToToolCore, this.TargetPlatform, this.PipeTimeout );
                this.ExitCode = pipeClient.Execute( this.GetCommandLineArguments().ToArray(), cancellationToken);
            }
            else
            {
                // Executes the task.
                string toolFilePath = this.GenerateFullPathToTool();

                string commandLineArgs;
                string argsFilePath;

                this.GenerateCommandLine( out commandLineArgs, out argsFilePath );

                try
                {
                    int exitCode;
                    bool success = ToolInvocationHelper.InvokeTool( this.logger, toolFilePath, commandLineArgs, null, out exitCode );
                    if ( !success )
                    {
                        return false;
                    }

                    if ( exitCode != 0 )
                    {
                        if ( this.IgnoreError )
                        {
                            this.logger.LogWarning( "The process {0} exited with code {1}.", toolFilePath, exitCode );
                        }
                        else
                        {
                            this.logger.LogError( "The process {0} exited with code {1}.", toolFilePath, exitCode );
                        }
                    }

                    this.ExitCode = exitCode;
                }
                finally
                {
                    if ( argsFilePath != null )
                        File.Delete( argsFilePath );
                }
            }


            return this.IgnoreError || this.ExitCode == 0;
        }

        private void GenerateCommandLine( out string commandLineArgs, out string argsFilePath)
        {
            CommandLineBuilder commandLineBuilder = new CommandLineBuilder();
            CommandLineBuilder argsFileCommandLineBuilder = new CommandLineBuilder();

            if ( !string.IsNullOrEmpty( this.BootstrapperFile ) )
            {
                commandLineBuilder.Append( this.GenerateFullPathToToolCore() );
            }

            if ( !string.IsNullOrEmpty( this.BootstrapperArguments ) )
            {
                commandLineBuilder.Append( this.BootstrapperArguments );
            }

            string previousParameter = "";
            foreach ( var parameter in this.GetCommandLineArguments() )
            {
                if (parameter == "/config" || previousParameter == "/config" || (!parameter.StartsWith("/") && !parameter.StartsWith("@")))
                {
                    commandLineBuilder.Append(parameter);
                }
                else
                {
                    // Send parameters in the arguments file.
                    argsFileCommandLineBuilder.Append( parameter );
                }

                previousParameter = parameter;
            }
            
            commandLineArgs = commandLineBuilder.ToString();

            // Generate arguments file if command line is too long.
            string argsFileContents = argsFileCommandLineBuilder.ToString();
            if ( commandLineArgs.Length + argsFileContents.Length + 1 > ToolInvocationHelper.GetMaxCommandLineLength() )
            {
                argsFilePath = string.Format( @"{0}{1}.psargs.tmp", Path.GetTempPath(),
                                                         Process.GetCurrentProcess().Id );
                File.WriteAllText( argsFilePath, argsFileContents, Encoding.UTF8 );

                commandLineArgs = string.Format("{0} @\"{1}\"", commandLineArgs, argsFilePath);
            }
            else
            {
                argsFilePath = null;

                commandLineArgs = string.Format("{0} {1}", commandLineArgs, argsFileContents);
            }
        }

        /// <summary>
        /// Gets the list of configuration projects that will be passed to the PostSharp tool.
        /// Configuration projects are all the <c>postsharp.config</c> files in the parent folder of
        /// the containing project, plus explicitly added project files (e.g. files referenced in some
        /// Visual Studio MSBuild properties).
        /// </summary>
        /// <returns></returns>
        private List<string> GetProjects()
        {
            // Creates the list of projects.
            List<string> projects = new List<string>();

            // Adds all postsharp.config files located above the projct directory, from the highest to the lowest.
            if ( this.ProjectDirectory != null )
            {
                for ( string currentDirectory = this.ProjectDirectory; currentDirectory != null; currentDirectory = Path.GetDirectoryName( currentDirectory ) )
                {
                    string possibleConfigurationFile = Path.Combine( currentDirectory, "postsharp.config" );
                    if ( File.Exists( possibleConfigurationFile ) )
                    {
                        projects.Insert( 0, possibleConfigurationFile );
                    }
                }
            }

            // Adds all *.config files explicitly added through the MSBuild targets.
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
        /// Gets the list of command-line parameters to be submitted to the PostSharp tool,
        /// based on the values of the MSBuild properties bound to the MSBuild task.
        /// </summary>
        /// <returns></returns>
        private List<string> GetCommandLineArguments()
        {
            // Create the list of parameters to be submitted to the PostSharp tool.
            var parameters = new List<string>( 16 );

            // Add the input assembly.
            parameters.Add( this.InputAssembly );

            if (AllowRemoteExecution) {
                parameters.Add("/AllowRemote");
            }

            // Add project configurations.
            var projects = this.GetProjects();
            foreach ( var project in projects )
            {
                this.logger.LogVerbose( "Using PostSharp configuration file: \"{0}\".", project );
                parameters.Add( string.Format( "/X:{0}", project ) );
            }

            // Add setting for disabling logo.
            if ( this.NoLogo ) parameters.Add( "/NoLogo" );

            // Add setting for attaching a debugger.
            if ( this.AttachDebugger ) parameters.Add( "/Attach" );

            // Add settings to disable reflection.
            if ( this.DisableReflection ) parameters.Add( "/NoReflection" );

            // Add settings to disable system binding policies.
            if ( this.DisableSystemBindingPolicies ) parameters.Add( "/NoSystemBindingPolicies" );

            if ( this.mustInstallVsix )
            {
                parameters.Add( "/InstallVsx" );
            }

            // Add license.
            if ( !string.IsNullOrEmpty( this.License ) )
                parameters.Add( string.Format( "/L:{0}", CleanLicenseString( this.License ) ) );

            // Add compatibility level.
            if ( !string.IsNullOrEmpty( this.CompatibilityLevel ) )
            {
                parameters.Add( string.Format( "/C:{0}", this.CompatibilityLevel ) );
            }

            // Add dictionary of global properties.
            if ( this.Properties != null )
                foreach ( KeyValuePair<string, string> item in this.Properties )
                    parameters.Add( string.Format( "/P:{0}={1}", item.Key, item.Value ) );

            // Add add-ins.
            if ( this.AddIns != null )
                foreach ( string item in this.AddIns )
                {
                    parameters.Add( string.Format( "/A:\"{0}\"", item ) );
                }

            if ( this.TraceCategories != null )
                foreach ( string item in this.TraceCategories )
                {
                    this.logger.LogVerbose( "Trace category {{{0}}} shall be enabled.", item.Trim( trimmableChars ) );
                    parameters.Add( string.Format( "/T:{0}", item.Trim( trimmableChars ) ) );
                }

            // Enable message options.
            if ( this.FailOnUnexpectedMessage )
                {
                    parameters.Add( "/u" );
                }

            if ( this.ExpectedMessages != null )
                foreach ( string item in this.ExpectedMessages )
                {
                    this.logger.LogVerbose( "Message {{{0}}} shall be expected.", item.Trim( trimmableChars ) );
                    parameters.Add( string.Format( "/E:{0}", item.Trim( trimmableChars ) ) );
                }

            if ( this.DisabledMessages != null )
                foreach ( string item in this.DisabledMessages )
                    parameters.Add( string.Format( "/D:{0}", item.Trim( trimmableChars ) ) );

            if ( this.EscalatedMessages != null )
            {
                foreach ( string item in this.EscalatedMessages )
                    parameters.Add( string.Format( "/S:{0}", item.Trim( trimmableChars ) ) );
            }

            // Add metrics file.
            if ( !string.IsNullOrEmpty( this.MetricsFile ) )
            {
                parameters.Add( string.Format( "/M:{0}", this.MetricsFile ) );
            }

            // Add configuration
            if ( !string.IsNullOrEmpty( this.hostAppConfig ) )
            {
                parameters.Add( string.Format( "/config" ) );
                parameters.Add( this.hostAppConfig );
            }

            // Add solution build ID
            if ( this.Host == HostKind.PipeServer && !string.IsNullOrEmpty( this.SolutionBuildId ) )
            {
                parameters.Add("/buildId");
                parameters.Add(this.SolutionBuildId);
            }

            // Add AppDomain key
            if ( this.Host == HostKind.PipeServer && !string.IsNullOrEmpty( this.AppDomainKey ) )
            {
                parameters.Add("/appDomainKey");
                parameters.Add(this.AppDomainKey);
            }
            return parameters;
        }

        /// <summary>
        /// Gets the appropriate executable file name, without path, but according to
        /// the values of the properties <see cref="BuildClient.Host"/> and <see cref="BuildClient.TargetPlatform"/>.
        /// </summary>
        /// <returns>The executable file name of the tool. The full path to the executable file is obtained by
        /// merging this name to the value of the folder property <see cref="BuildClient.binDirectory"/>.</returns>
        /// <exception cref="Exception">Invalid value for property <see cref="BuildClient.Host"/>.</exception>
        private string GetToolName()
        {
            // Generate the tool prefix (e.g. 'postsharp-').
            string prefix;
            string postfix;
            switch ( this.Host )
            {
                case HostKind.Managed:
                    prefix = "postsharp-";
                    postfix = "-cil";
                    break;

                case HostKind.Native:
                    prefix = "postsharp-";
                    postfix = "-native";
                    break;

                case HostKind.PipeServer:
                    prefix = "postsharp-";
                    postfix = "-srv";
                    break;


                default:
                    throw new Exception( "Invalid value for property Host." );
            }

            // Generate the platform part (e.g. 'net40-x86').
            string platform;
            switch ( this.TargetPlatform.ToLowerInvariant() )
            {
                case "4.0-x64":
                    platform = "net40-x64";
                    break;
                case "4.0-x86":
                    platform = "net40-x86";
                    break;

                default:
                    throw new Exception( "Invalid value for property TargetPlatform." );
            }

            // Compose the whole.
            return prefix + platform + postfix + ".exe";
        }


        private static string CleanLicenseString( string s )
        {
            StringBuilder stringBuilder = new StringBuilder( s.Length );

            foreach ( char c in s )
            {
                if ( !char.IsWhiteSpace( c ) )
                {
                    stringBuilder.Append( c );
                }
            }

            return stringBuilder.ToString();
        }


        static string cachedDocumentString;
        static string cachedDocumentHash;

        private void CreateInstalledFrameworksFile( CancellationToken cancellationToken )
        {
            // Generate the XML document that describes the installed frameworks.
            if ( cachedDocumentString == null )
            {
                cancellationToken.ThrowIfCancellationRequested();

                var document = new XDocument(
                    new XElement( "InstalledFrameworks",
                        from frameworkNameString in ToolLocationHelper.GetSupportedTargetFrameworks().Distinct()
                        let frameworkName = new FrameworkName( frameworkNameString )
                        let platformSdkLocation = ToolLocationHelper.GetPlatformSDKLocation( frameworkName.Identifier, frameworkName.Version )
                        let microsoftSdkLocation = GetMicrosoftSdkLocation( frameworkName.Identifier, frameworkName.Version )
                        let referenceAssemblyDirectories = ToolLocationHelper.GetPathToReferenceAssemblies( frameworkName )
                        where referenceAssemblyDirectories.Any()
                        select new XElement( "Framework",
                            new XAttribute( "Identifier", frameworkName.Identifier ),
                            new XAttribute( "Version", frameworkName.Version ),
                            new XElement( "ReferenceAssemblies",
                                from path in referenceAssemblyDirectories
                                select new XElement( "Directory", new XAttribute( "Location", path ) )
                                ),
                            string.IsNullOrEmpty( platformSdkLocation ) ? null : new XElement( "PlatformSDK",
                                new XAttribute( "Location", platformSdkLocation ),
                                new XElement( "ReferenceAssemblies",
                                from path in ToolLocationHelper.GetSDKReferenceFolders( platformSdkLocation )
                                select new XElement( "Directory", new XAttribute( "Location", path ) )
                                    ) ),

                            string.IsNullOrEmpty( microsoftSdkLocation ) ? null : new XElement( "MicrosoftSDK",
                                    new XAttribute( "Location", microsoftSdkLocation ),
                                        new XElement( "ReferenceAssemblies",
                                        from path in
                                            GetPathToMicrosoftSdkReferenceAssemblies( frameworkName.Identifier,
                                                                                      frameworkName.Version )
                                        select new XElement( "Directory", new XAttribute( "Location", path ) )
                                            ) )

                        ) ) );

                cachedDocumentString = document.ToString();
                cachedDocumentHash = HashHelper.GetStringHash( cachedDocumentString );
            }

            var directory = Path.Combine( this.ProgramDataDirectory, "InstalledFrameworks" );
            Directory.CreateDirectory( directory );

            var documentFile = Path.Combine( directory, cachedDocumentHash + ".xml" );

            if ( !File.Exists( documentFile ) )
            {
                using ( new MyGlobalLockHelper( this.logger, this.ProgramDataDirectory ).AcquireExclusiveAccess( cancellationToken, TimeSpan.FromMilliseconds( this.MutexTimeout ), cachedDocumentHash ) )
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if ( !File.Exists( documentFile ) )
                    {
                        File.WriteAllText( documentFile, cachedDocumentString );
                    }
                }
            }

            if ( this.Properties == null )
            {
                this.Properties = new Dictionary<string, string>();
            }

            this.Properties["InstalledFrameworksFilePath"] = documentFile;
        }

        private static string GetMicrosoftSdkLocation( string frameworkIdentifier, Version frameworkVersion )
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey( string.Format( @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\{0}\v{1}\Install Path", frameworkIdentifier, frameworkVersion ) );
            if ( key != null )
            {
                string value = key.GetValue( "Install Path" ) as string;
                if ( !string.IsNullOrEmpty( value ) )
                {
                    return value;
                }
            }

            return null;
        }

        private static IEnumerable<string> GetPathToMicrosoftSdkReferenceAssemblies( string frameworkIdentifier, Version frameworkVersion )
        {
            if ( frameworkIdentifier == "Silverlight" )
            {
                var silverlightKey =
                    Registry.LocalMachine.OpenSubKey( string.Format(
                            @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\Silverlight\v{0}\AssemblyFoldersEx\Silverlight SDK Client Libraries",
                            frameworkVersion ) );

                if ( silverlightKey != null )
                {
                    var value = silverlightKey.GetValue( null ) as string;
                    if ( !string.IsNullOrEmpty( value ) )
                    {
                        yield return value;
                    }
                }
            }

            if ( frameworkIdentifier == "WindowsPhone" )
            {
                var silverlightKey =
                    Registry.LocalMachine.OpenSubKey( string.Format(
                            @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\WindowsPhone\v{0}\AssemblyFoldersEx\Windows Phone",
                            frameworkVersion ) );

                if ( silverlightKey != null )
                {
                    var value = silverlightKey.GetValue( null ) as string;
                    if ( !string.IsNullOrEmpty( value ) )
                    {
                        yield return value;
                    }
                }
            }
        }

    }
}
