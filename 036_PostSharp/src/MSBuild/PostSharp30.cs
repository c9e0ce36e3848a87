/*
 * Runs PostSharp on a built assembly from MSBuild, either as a child process through ToolTask or
 * by sending the request to a long-lived pipe server process. Execute checks TargetPlatform,
 * parses Properties into the shared properties dictionary, finds the tool path (rewriting it under
 * WOW64), and merges binding-policy files into a cached config whose path is kept in
 * hostAppConfig. It then either runs ExecutePipeClient, with up to three attempts, or calls
 * base.Execute, which uses GenerateFullPathToTool and GenerateCommandLineCommands. Both paths
 * build the same argument list through GetCommandLineArguments. MergeAppConfig must run before
 * either path, because both read hostAppConfig.
 */
namespace PostSharp.MSBuild
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml;
    using Microsoft.Build.Framework;
    using Microsoft.Build.Utilities;
    using PostSharp.Pipe;
    using PostSharp.Sdk.User;

    /// <summary>
    /// MSBuild Task to invoke PostSharp 3.0 on a set of assemblies.
    /// </summary>
    public sealed class PostSharp30
        : ToolTask
    {
        /// <summary>
        /// Passed as the build component of the pipe endpoint name in ExecutePipeClient.
        /// </summary>
        internal const string Build = "Release";
        /// <summary>
        /// Arguments made only of ASCII letters (any case), digits, backslash, slash, colon, dot,
        /// underscore, plus, minus and equals are written without quotes by
        /// GenerateCommandLineCommands; anything else, such as a space, gets quoted.
        /// </summary>
        private static readonly Regex allowedUnquoted = new Regex( @"^[a-z\\/:0-9\._+\-=]*$", RegexOptions.IgnoreCase );
        /// <summary>
        /// Only these five characters are trimmed from property entries, trace categories and
        /// message ids, so other whitespace characters stay in the value.
        /// </summary>
        private static readonly char[] trimmableChars = new[] { ' ', '\t', '\f', '\n', '\r' };
        /// <summary>
        /// Computed once per AppDomain by the static constructor; when true, Execute switches the
        /// pipeserver host to Native.
        /// </summary>
        private static readonly bool isProcessUnattended;
        /// <summary>
        /// Log text produced alongside the unattended check; Execute writes it at low importance on
        /// each run.
        /// </summary>
        private static readonly string isProcessUnattendedLog;

        static PostSharp30()
        {
            // The static constructor runs before the first instance is used, so both fields are
            // set before any Execute call reads them.
            isProcessUnattended = ProcessUtilities.DetectUnattendedProcess( out isProcessUnattendedLog );
        }

        /// <summary>
        /// Auto-reset event set by OnPipeProcessExited; ExecutePipeClient waits on it as handle
        /// index 1, and it resets itself when WaitAny returns it.
        /// </summary>
        private readonly AutoResetEvent pipeServerExitedEvent = new AutoResetEvent( false );
        /// <summary>
        /// Case-insensitive keys, so "Foo" and "foo" in Properties are the same name;
        /// Dictionary.Add throws ArgumentException when such a duplicate reaches it in Execute.
        /// </summary>
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );


        public PostSharp30()
        {
            // This default is passed unchanged to PipeEndpoint.OpenClient unless the build assigns
            // PipeTimeout.
            this.PipeTimeout = -1;
        }


        /// <summary>
        /// When the task property <c>IgnoreError</c> has been initialized with the <c>true</c> value,
        /// subsequent build tasks will be executed independently from whether this task succeeded or not.
        /// </summary>
        public bool IgnoreError { get; set; }

        /// <summary>
        /// Set from the child process exit code in process mode, or from the End packet's
        /// ReturnCode in pipe mode.
        /// </summary>
        [Output]
        public int ExitCode { get; set; }

        /// <summary>
        /// Semicolon-separated list of names of PostSharp messages which are expected during the build.
        /// </summary>
        public string ExpectedMessages { get; set; }

        /// <summary>
        /// Semicolon-separated list of names of PostSharp messages which shall not be produced during the build.
        /// Messages not in this list are allowed.
        /// </summary>
        public string DisabledMessages { get; set; }

        /// <summary>
        /// Semicolon-separated list of names of PostSharp messages which shall be displayed as errors.
        /// </summary>
        public string EscalatedMessages { get; set; }

        /// <summary>
        /// Wether PostSharp shall cause the build to fail if an unexpected error message is obtained.
        /// </summary>
        public bool FailOnUnexpectedMessage { get; set; }


        /// <summary>
        /// Gets or sets the input file.
        /// </summary>
        [Required]
        public string Input { get; set; }

        /// <summary>
        /// Gets or sets the input reference directory.
        /// </summary>
        public string InputReferenceDirectory { get; set; }

        /// <summary>
        /// Gets or sets the project file.
        /// </summary>
        [Obsolete]
        public string Project
        {
            // Only zero or one project can be read through this property: none gives null, one
            // gives its ItemSpec, and more throws NotSupportedException.
            get
            {
                if ( this.Projects.Length > 1 )
                {
                    throw new NotSupportedException();
                }
                else if ( this.Projects.Length == 0 )
                {
                    return null;
                }
                else
                {
                    return this.Projects[0].ItemSpec;
                }
            }
            set
            {
                // When Projects was never assigned, a one-slot array is created so that slot 0 can
                // be written; an array with more than one item is rejected rather than truncated.
                if ( this.Projects == null )
                {
                    this.Projects = new ITaskItem[1];
                }

                if ( this.Projects.Length > 1 )
                {
                    throw new NotSupportedException();
                }

                this.Projects[0] = new TaskItem( value );
            }
        }

        /// <summary>
        /// Gets or sets the project files.
        /// </summary>
        public ITaskItem[] Projects { get; set; }

        /// <summary>
        /// Gets or sets the project properties for project files, in the form <c>p1=v1;...pn=vn</c>.
        /// Properties list shall be semicolon-separated.
        /// </summary>
        public string Properties { get; set; }

        /// <summary>
        /// Gets or sets the tracing categories.
        /// </summary>
        public string TraceCategories { get; set; }

        /// <summary>
        /// Value of the property PostSharp30NoLogo.
        /// </summary>
        public bool NoLogo { get; set; }

        /// <summary>
        /// Value of the property PostSharp30AttachDebugger.
        /// </summary>
        public bool AttachDebugger { get; set; }

        /// <summary>
        /// Value of the property PostSharp30ClientAttachDebugger.
        /// </summary>
        public bool ClientAttachDebugger { get; set; }

        /// <summary>
        /// Value of the property PostSharp30DisableReflection.
        /// </summary>
        public bool DisableReflection { get; set; }

        /// <summary>
        /// Value of the property PostSharp30DisableDependencyDiscovery.
        /// </summary>
        public bool DisableSystemBindingPolicies { get; set; }

        /// <summary>
        /// Value of the property PostSharp30Host.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Value of the property PostSharp30PipeTimeout.
        /// </summary>
        public int PipeTimeout { get; set; }

        /// <summary>
        /// Value of the property PostSharp30License.
        /// </summary>
        public string License { get; set; }

        /// <summary>
        /// Each item's FullPath metadata becomes a quoted /A: argument in GetCommandLineArguments.
        /// </summary>
        public Microsoft.Build.Framework.ITaskItem[] AddIns { get; set; }

        /// <summary>
        /// Value of the property PostSharp30MSBuildProjectFile.
        /// </summary>
        public string MSBuildProjectFile { get; set; }

        /// <summary>
        /// Value of the property PostSharp30TargetPlatform.
        /// </summary>
        [Required]
        public string TargetPlatform { get; set; }

        /// <summary>
        /// Forwarded as /C:value when non-empty; the value is passed through without checking.
        /// </summary>
        public string CompatibilityLevel { get; set; }

        /// <summary>
        /// File in which to write assembly metrics.
        /// </summary>
        public string MetricsFile { get; set; }

        /// <summary>
        /// Gets or sets the configuration files whose binding policies are merged into the host configuration.
        /// </summary>
        public ITaskItem[] HostConfigurationFiles { get; set; }


        /// <summary>
        /// With IgnoreError set, execution errors reported by ToolTask are treated as handled, so
        /// the task does not fail because of them.
        /// </summary>
        protected override bool HandleTaskExecutionErrors()
        {
            return this.IgnoreError || base.HandleTaskExecutionErrors();
        }


        /// <summary>
        /// Uses ToolDirectory, or else the directory of this task's assembly. Under WOW64 a path
        /// inside the 64-bit Program Files is moved to Program Files (x86): with ProgramW6432
        /// "C:\Program Files" and ProgramFiles(x86) "C:\Program Files (x86)", the directory
        /// "C:\Program Files\X" becomes "C:\Program Files (x86)\X".
        /// </summary>
        protected override string GenerateFullPathToTool()
        {
            string dir = Path.GetFullPath( this.ToolDirectory ?? Path.GetDirectoryName( typeof( PostSharp30 ).Assembly.Location ) );

            if ( IsWow64() )
            {
                string programW6432 = Environment.GetEnvironmentVariable( "ProgramW6432" );
                string x86 = Environment.GetEnvironmentVariable( "ProgramFiles(x86)" );

                this.Log.LogMessage( MessageImportance.Low,
                                     "Detected WOW64. Environment variables: ProgramW6432='{0}', ProgramFiles(x86)='{1}'.",
                                     programW6432, x86 );


                // If either variable is missing or empty, the directory is used as it is.
                if ( !string.IsNullOrEmpty( programW6432 ) && !string.IsNullOrEmpty( x86 ) )
                {
                    // A single trailing backslash is forced so that the prefix test stops at a
                    // folder boundary; "C:\Program Files\" does not match "C:\Program Files
                    // (x86)\...".
                    programW6432 = programW6432.TrimEnd( '\\' ) + @"\";
                    x86 = x86.TrimEnd( '\\' ) + @"\";

                    if ( dir.StartsWith( programW6432, StringComparison.OrdinalIgnoreCase ) )
                    {
                        dir = Path.Combine( x86, dir.Substring( programW6432.Length ) );
                        this.Log.LogMessage( MessageImportance.Low, "ToolDirectory rewrote to '{0}' because of WOW64.", dir );
                    }

                }
            }

            // The file name comes from ToolName, which depends on Host and TargetPlatform, so Host
            // must be set before this is called; Execute sets its default first.
            return Path.Combine( dir, this.ToolName );
        }

        /// <summary>
        /// True only when the current process itself reports AMD64.
        /// </summary>
        private static bool IsAmd64()
        {
            string arch = Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITECTURE" );

            return arch == "AMD64";
        }

        /// <summary>
        /// A 32-bit process on 64-bit Windows sees PROCESSOR_ARCHITECTURE as x86 and
        /// PROCESSOR_ARCHITEW6432 as AMD64; this pair is the only case that returns true.
        /// </summary>
        private static bool IsWow64()
        {
            string arch = Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITECTURE" );
            string arch6432 = Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITEW6432" );

            return arch == "x86" && arch6432 == "AMD64";
        }



        /// <summary>
        /// Writes just the first 8 bytes as 16 lowercase hex characters, so hash must hold at least
        /// 8 bytes; the 16-byte MD5 results used here do. For example, bytes 0A FF ... give
        /// "0aff...".
        /// </summary>
        private static string FormatHex( byte[] hash )
        {
            StringBuilder builder = new StringBuilder( hash.Length * 2 );

            for ( int i = 0; i < 8; i++ )
            {
                byte b = hash[i];
                builder.AppendFormat( "{0:x2}", (int) b );
            }

            return builder.ToString();
        }



        /// <summary>
        /// Sets hostAppConfig and returns false only after logging an error. With no
        /// HostConfigurationFiles, the tool's own config file is used as it is. Otherwise the
        /// result is cached under %TEMP%\PostSharp: a touch file named after a hash of all input
        /// paths stores the path of the merged file, and that merged file is reused while the touch
        /// file is at least as new as every input.
        /// </summary>
        private bool MergeAppConfig( string sourceFile )
        {
            if ( this.HostConfigurationFiles == null || this.HostConfigurationFiles.Length == 0 )
            {
                hostAppConfig = sourceFile;
                return true;
            }

            // Shared temp folder, so separate builds and processes reuse each other's merged
            // files.
            string directory = Path.Combine( Path.GetTempPath(), "PostSharp" );

            this.Log.LogMessage( "Merging assembly binding policy files." );
            // Cache key built from lowercase full paths joined by ';', for example
            // "c:\tools\x.exe.config;c:\proj\a.config"; the same inputs in the same order always
            // map to the same touch file.
            StringBuilder key = new StringBuilder( Path.GetFullPath( sourceFile ).ToLowerInvariant() );
            // Ends as the newest write time among the source and all setup files, so a change to
            // any of them makes the cache stale.
            DateTime sourceFileDate = File.GetLastWriteTimeUtc( sourceFile );
            foreach ( ITaskItem setupFile in this.HostConfigurationFiles )
            {
                key.Append( ';' );
                key.Append( Path.GetFullPath( setupFile.ItemSpec ).ToLowerInvariant() );

                // A missing setup file fails the merge before anything is written to the temp
                // folder.
                if ( !File.Exists( setupFile.ItemSpec ) )
                {
                    this.Log.LogError( "File {0} does not exist.", setupFile.ItemSpec );
                    return false;
                }

                DateTime fileDate = File.GetLastWriteTimeUtc( setupFile.ItemSpec );
                this.Log.LogMessage( MessageImportance.Low, "File '{0}' has been modified on {1}.", setupFile.ItemSpec, fileDate );
                if ( fileDate > sourceFileDate )
                {
                    sourceFileDate = fileDate;
                }
            }

            if ( !Directory.Exists( directory ) )
                Directory.CreateDirectory( directory );

            string touchFile;
            using ( MD5 md5 = MD5.Create() )
            {
                byte[] hash = md5.ComputeHash( Encoding.UTF8.GetBytes( key.ToString() ) );
                touchFile = Path.Combine( directory, FormatHex( hash ) + ".touch" );
            }

            // The touch file's text is the full path of a previously merged config.
            if ( File.Exists( touchFile ) )
            {
                this.Log.LogMessage( MessageImportance.Low, "Found merge touch file '{0}'.", touchFile );

                DateTime touchFileDate = File.GetLastWriteTimeUtc( touchFile );
                this.Log.LogMessage( MessageImportance.Low, "Touch file has been modified on {0}.", touchFileDate );

                // Uses >= so that a touch file written at the same instant as the newest input
                // still counts as fresh.
                if ( touchFileDate >= sourceFileDate )
                {
                    this.Log.LogMessage( MessageImportance.Low, "Merge touch file '{0}' is fresh.", touchFile );
                    this.hostAppConfig = File.ReadAllText( touchFile );
                    // The merged file may have been removed from the temp folder separately; in
                    // that case the merge is redone below.
                    if ( File.Exists( this.hostAppConfig ) )
                    {
                        this.Log.LogMessage( MessageImportance.Low, "Policy binding merging skipped because '{0}' is up to date.", this.hostAppConfig );
                        return true;
                    }

                    this.Log.LogMessage( MessageImportance.Low, "Merge file '{0}' does not exist.", this.hostAppConfig );
                }
                else
                {
                    this.Log.LogMessage( MessageImportance.Low, "Merge touch file '{0}' is dirty.", touchFile );
                }
            }
            else
            {
                this.Log.LogMessage( MessageImportance.Low, "Merge touch file '{0}' not found.", touchFile );
            }


            XmlNameTable nameTable = new NameTable();
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager( nameTable );
            // Binding elements live in the asm.v1 namespace, so every XPath step under
            // assemblyBinding needs the "a" prefix to match.
            namespaceManager.AddNamespace( "a", "urn:schemas-microsoft-com:asm.v1" );

            XmlDocument mergedDocument = new XmlDocument( nameTable );
            mergedDocument.Load( sourceFile );
            // Setup entries are appended into this element, so the source config must already
            // contain one; if it does not, the task fails.
            XmlElement mergedBindingNode = (XmlElement) mergedDocument.SelectSingleNode( "/configuration/runtime/a:assemblyBinding", namespaceManager );
            if ( mergedBindingNode == null )
            {
                this.Log.LogError( "File '{0}' does not contain a node /configuration/runtime/assemblyBinding.", sourceFile );
                return false;
            }

            // Files are merged in item order, and their dependentAssembly elements go after the
            // ones already present; no duplicates are removed. Load throws XmlException on a
            // malformed file.
            foreach ( ITaskItem setupFile in this.HostConfigurationFiles )
            {
                XmlDocument setupDocument = new XmlDocument( nameTable );
                setupDocument.Load( setupFile.ItemSpec );
                int count = 0;
                // ImportNode with deep copy is needed because a node from one XmlDocument cannot
                // be appended to another directly.
                foreach ( XmlElement dependentAssembly in setupDocument.SelectNodes( "/configuration/runtime/a:assemblyBinding/a:dependentAssembly", namespaceManager ) )
                {
                    mergedBindingNode.AppendChild( mergedDocument.ImportNode( dependentAssembly, true ) );
                    count++;
                }

                this.Log.LogMessage( MessageImportance.Low, "Merged {0} dependentAssembly element(s) from {1}.", count, setupFile.ItemSpec );
            }

            // Compute a hash and save synchronization files.
            MemoryStream mergedStream = new MemoryStream();
            // The merged XML is saved to memory first so that its content hash can name the output
            // file; the stream is rewound before hashing.
            mergedDocument.Save( mergedStream );
            mergedStream.Seek( 0, SeekOrigin.Begin );
            using ( MD5 md5 = MD5.Create() )
            {
                // The name is a content hash plus the source extension, so identical merges end up
                // at the same path. This path also goes into the pipe endpoint name and the
                // server's /config argument.
                this.hostAppConfig = Path.Combine( directory, FormatHex( md5.ComputeHash( mergedStream ) ) + Path.GetExtension( sourceFile ) );
            }

            this.Log.LogMessage( MessageImportance.Low, "Saving merge touch file '{0}'.", touchFile );
            // The touch file is written before the merged file; the next run reads this path back
            // from it.
            File.WriteAllText( touchFile, this.hostAppConfig );

            this.Log.LogMessage( MessageImportance.Low, "Saving merge file '{0}'.", this.hostAppConfig );
            mergedDocument.Save( this.hostAppConfig );

            return true;
        }

        /// <summary>
        /// Result of one pipe attempt: TemporaryError makes Execute retry, while Success and
        /// PermanentError end the loop.
        /// </summary>
        enum PipeClientStatus
        {
            Success = 0,
            PermanentError = 1,
            TemporaryError = 2
        }


        /// <summary>
        /// Returns true when IgnoreError is set, whatever happened; otherwise it returns the result
        /// of the pipe or process run. Early validation failures return false before IgnoreError is
        /// checked.
        /// </summary>
        public override bool Execute()
        {
            if ( this.ClientAttachDebugger )
            {
                // Lets a debugger attach to the MSBuild process itself, unlike AttachDebugger,
                // which is forwarded to PostSharp as /Attach.
                Debugger.Launch();
            }

            // Only "4.0-x86" and "4.0-x64" are accepted, compared case-insensitively; x64 needs a
            // 64-bit OS, seen either natively or from a WOW64 process.
            switch ( this.TargetPlatform.ToLowerInvariant() )
            {
                case "4.0-x86":
                    break;

                case "4.0-x64":
                    if ( IsWow64() || IsAmd64() )
                    {
                        break;
                    }
                    else
                    {
                        this.Log.LogError( "Cannot build x64 projects on a 32-bit operating system." );
                        return false;
                    }

                default:
                    this.Log.LogError( "Invalid value for task property TargetPlatform. Valid values are: '2.0-x86', '2.0-x64', '4.0-x86', '4.0-x64'." );
                    return false;
            }

            // Defaulted here because ToolName and the host switch below both dereference Host.
            if ( string.IsNullOrEmpty( this.Host ) )
                this.Host = "pipeserver";

            // Parsed entries go into the shared dictionary that GetCommandLineArguments turns into
            // /P: arguments and PrintMessage reads for MSBuildProjectFullPath.
            foreach ( KeyValuePair<string, string> pair in this.ParseNameValuePairs( this.Properties, "property" ) )
            {
                this.properties.Add( pair.Key, pair.Value );
            }

            // The config merged next is "<tool path>.config" for the tool chosen by the Host value
            // at this point, for example "...\postsharp.srv.4.0-x86.exe.config".
            string toolPath = this.GenerateFullPathToTool();

            if ( !this.MergeAppConfig( toolPath + ".config" ) )
                return false;

            this.Log.LogMessage( MessageImportance.Low, isProcessUnattendedLog );

            switch ( this.Host.ToLowerInvariant() )
            {
                case "managed":
                case "native":
                    break;

                case "pipeserver":
                    // In an unattended process, pipeserver is replaced by Native, so
                    // GetCommandLineArguments later adds /config and base.Execute runs the native
                    // tool.
                    if ( isProcessUnattended )
                    {
                        // To avoid the build to become stuck if the pipe server fails to start processing,
                        // we cancel the pipe mode if the build is unattended.
                        this.Log.LogMessage( MessageImportance.Low, "PostSharp pipe server disabled because the build is unattended." );
                        this.Host = "Native";
                    }
                    break;
                default:
                    this.Log.LogError( "Invalid value for task property Host. Valid values are: 'Managed', 'Native', 'PipeServer'." );
                    break;
            }

            bool success = false;

            if ( this.Host.Equals( "pipeserver", StringComparison.OrdinalIgnoreCase ) )
            {
                // Allows at most three attempts: temporary failures at restart 0 and 1 log a
                // warning and loop, and a third temporary failure logs an error and gives up with
                // success still false.
                for ( int restart = 0; ; restart++ )
                {
                    PipeClientStatus status = this.ExecutePipeClient();
                    if ( status != PipeClientStatus.TemporaryError )
                    {
                        success = ( status == PipeClientStatus.Success );
                        break;
                    }
                    else
                    {
                        if ( restart < 2 )
                        {
                            this.Log.LogWarning( "Retrying to execute the pipe server." );
                        }
                        else
                        {
                            this.Log.LogError( "Error connecting to the pipe server. See previous warnings for details." );
                            break;
                        }
                    }
                }
            }
            else
            {
                // ToolTask runs the executable from GenerateFullPathToTool with the string from
                // GenerateCommandLineCommands.
                success = base.Execute();
                this.ExitCode = base.ExitCode;
            }


            return this.IgnoreError || success;
        }

        /// <summary>
        /// Set by MergeAppConfig in Execute before any reader runs; used for the endpoint name, the
        /// server's /config argument and the Native /config argument.
        /// </summary>
        string hostAppConfig;

        /// <summary>
        /// One connection attempt. If the pipe-available event is not set, one client per endpoint
        /// name starts the server while the others just wait. The client then connects, sends the
        /// start request, logs each message packet, and turns the End packet's return code into the
        /// result. Pipe failures, timeouts and a server exit become TemporaryError so that Execute
        /// can retry; missing or mismatched files and a failed start are permanent.
        /// </summary>
        private PipeClientStatus ExecutePipeClient()
        {
            // Retrieve the current library version
            string expectedVersion = PostSharp30.GetCurrentLibraryVersion();
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo( this.GetType().Assembly.Location );
            // The endpoint combines TargetPlatform, Build, the major.minor.build file version of
            // this assembly and the merged config path; clients that differ in any of these use
            // different endpoint names.
            PipeEndpointName endpointName = PipeEndpointName.Create( this.TargetPlatform, Build,
                string.Format( "{0}.{1}.{2}", fileVersion.FileMajorPart, fileVersion.FileMinorPart, fileVersion.FileBuildPart ),
                this.hostAppConfig );

            this.Log.LogMessage( MessageImportance.Low, "Connecting to PostSharp pipe server '{0}'", endpointName.UniqueName );

            // Check whether the server is started.
            Process serverProcess = null;

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();


            // WaitOne(0) only tests whether the server has signaled that its pipe is ready,
            // without blocking.
            EventWaitHandle pipeAvailableEvent = PipeEndpoint.GetPipeAvailableWaitHandle( endpointName );
            try
            {
                if ( !pipeAvailableEvent.WaitOne( 0 ) )
                {
                    // Server pipe is not up.
                    // Start the pipe server and retry.
                    this.Log.LogMessage( MessageImportance.Low, "The pipe server is not started: event '{0}' is not set.", endpointName.UniqueName );

                    string startMutexName = endpointName.UniqueName + "-starting";
                    bool mutexAcquired;
                    // Named mutex requested with initial ownership; mutexAcquired is true only for
                    // the caller granted that ownership, so only that client starts the server and
                    // the others just wait for the availability event.
                    using ( Mutex startMutex = new Mutex( true, startMutexName, out mutexAcquired ) )
                    {
                        List<WaitHandle> waitHandles = new List<WaitHandle>( 2 );
                        waitHandles.Add( pipeAvailableEvent );

                        if ( mutexAcquired )
                        {
                            string localPath = this.GenerateFullPathToTool();
                            string toolPath = Path.Combine( Path.GetDirectoryName( localPath ), "PostSharp.Sdk.dll" );

                            // Both the server executable and PostSharp.Sdk.dll must sit in the
                            // same folder; a missing file is permanent and not retried.
                            if ( !File.Exists( localPath ) || !File.Exists( toolPath ) )
                            {
                                this.Log.LogError( "File not found: {0}; {1}.", localPath, toolPath );
                                return PipeClientStatus.PermanentError;
                            }

                            string version = GetFileVersion( toolPath );

                            // The four-part file version of PostSharp.Sdk.dll must match this
                            // assembly's exactly; a mismatch is reported as permanent.
                            if ( version != expectedVersion )
                            {
                                this.Log.LogError( "Version of file \"{0}\" is {1}, but version {2} was expected.", toolPath, version, expectedVersion );
                                return PipeClientStatus.PermanentError;
                            }


                            this.Log.LogMessage( MessageImportance.Low, "Starting the pipe server: {0}.", localPath );

                            ProcessStartInfo processStartInfo = new ProcessStartInfo();
                            processStartInfo.FileName = localPath;
                            // The server receives its endpoint name and merged config on its own
                            // command line, so the pipe start packet does not carry /config.
                            processStartInfo.Arguments = string.Format( "/tp \"{0}\" /config \"{1}\"", endpointName.UniqueName, this.hostAppConfig );
                            processStartInfo.UseShellExecute = true;

                            this.Log.LogMessage( MessageImportance.Normal, "Starting the pipe server: \"{0} {1}\".", processStartInfo.FileName, processStartInfo.Arguments );
                            try
                            {
                                serverProcess = Process.Start( processStartInfo );
                                // EnableRaisingEvents is required for Exited to fire; the handler
                                // sets pipeServerExitedEvent so that the wait below ends early if
                                // the server dies.
                                serverProcess.EnableRaisingEvents = true;
                                serverProcess.Exited += this.OnPipeProcessExited;
                            }
                            catch ( Exception ex )
                            {
                                this.Log.LogErrorFromException( ex );
                                return PipeClientStatus.PermanentError;
                            }
                            // Index 1 exists only when this client started the server; clients
                            // waiting on another starter can only see the event or the timeout.
                            waitHandles.Add( this.pipeServerExitedEvent );
                        }
                        else
                        {
                            this.Log.LogMessage( "The pipe server will be started by another client: mutex '{0}' was acquired by another thread or process.", startMutexName );
                        }

                        this.Log.LogMessage( MessageImportance.Low, "Waiting for the pipe server." );

                        // Wait 60 s
                        switch ( WaitHandle.WaitAny( waitHandles.ToArray(), 60000 ) )
                        {
                            case 0:
                                break;

                            case 1:
                                // Waits up to one more second so that ExitCode can be read;
                                // otherwise the server is reported as disconnected.
                                if ( serverProcess.WaitForExit( 1000 ) )
                                {
                                    this.Log.LogWarning( "The pipe server exited with code {0}.", serverProcess.ExitCode );
                                }
                                else
                                {
                                    this.Log.LogWarning( "The pipe server disconnected but did not exit." );
                                }

                                return PipeClientStatus.TemporaryError; // Restart and retry.

                            case WaitHandle.WaitTimeout:
                                this.Log.LogWarning( "The pipe server '{0}' failed to start in due time.", endpointName.UniqueName );
                                return PipeClientStatus.TemporaryError; // Retry.
                        }
                    }
                }
                else
                {
                    this.Log.LogMessage( MessageImportance.Low, "The pipe server is already started: event '{0}' is set.", endpointName.UniqueName );
                }


                this.Log.LogMessage( MessageImportance.Low, "Connecting to the pipe server." );

                // Each failed attempt with PipeException error code 233 sleeps 20 ms and retries,
                // for at most 11 attempts (tries 0 to 10); any other pipe error, or 233 on the
                // last try, is rethrown to the outer catch and becomes TemporaryError.
                int tries = 0;
                PipeEndpoint endpoint;
                while ( true )
                {
                    endpoint = PipeEndpoint.OpenClient( endpointName, this.PipeTimeout, -1 );

                    try
                    {
                        // One packet is read before and one after the start packet is written;
                        // their contents are not examined, they only mark each step of the
                        // exchange.
                        endpoint.ReadPacket();

                        string[] args = this.GetCommandLineArguments().ToArray();

                        this.Log.LogMessage( MessageImportance.Low, "Connected to the pipe after {2} ms. Requesting with {0} arguments: {1}", args.Length, string.Join( "; ", args ), stopwatch.ElapsedMilliseconds );
                        // The start packet carries the current directory and the same argument
                        // list that process mode would use, but without the quoting from
                        // GenerateCommandLineCommands.
                        endpoint.WritePacket( new PipeStartPacket( Environment.CurrentDirectory, args ) );
                        endpoint.ReadPacket();
                        break;
                    }
                    catch ( PipeException ex )
                    {
                        if ( tries < 10 && ex.ErrorCode == 233 )
                        {
                            Thread.Sleep( 20 );
                        }
                        else
                        {
                            throw;
                        }
                    }

                    tries++;
                }


                try
                {
                    bool gotEndPacket = false;
                    PipePacket packet;


                    // Reads until ReadPacket returns null; messages are logged as they arrive. An
                    // End packet records the return code but does not stop the loop.
                    while ( ( packet = endpoint.ReadPacket() ) != null )
                    {
                        switch ( packet.Kind )
                        {
                            case PipePacketKind.Message:
                                this.PrintMessage( (PipeMessagePacket) packet );
                                break;

                            case PipePacketKind.End:
                                this.ExitCode = ( (PipeEndPacket) packet ).ReturnCode;
                                gotEndPacket = true;
                                break;
                        }
                    }

                    // A stream that ends without an End packet counts as temporary, so Execute
                    // tries again.
                    if ( !gotEndPacket )
                    {
                        // We should have get a end packet befor the connection is closed.
                        this.Log.LogWarning( "Connection unexpectly closed by the server." );
                        return PipeClientStatus.TemporaryError;
                    }

                    // A non-zero return code from PostSharp is a real build failure and is not
                    // retried.
                    return ( this.ExitCode == 0 ) ? PipeClientStatus.Success : PipeClientStatus.PermanentError;
                }
                finally
                {
                    // Disconnect the client.
                    endpoint.Dispose();
                }
            }
            catch ( PipeException ex )
            {
                // Catches PipeExceptions from both the server-start and connection phases,
                // including those rethrown by the retry loop above.
                this.Log.LogWarning( "Pipe error on the client: {0}.", ex );
                return PipeClientStatus.TemporaryError;
            }
            finally
            {
                // The handler is detached before disposal so that this process exiting later
                // cannot set the shared exited event during a following attempt.
                if ( serverProcess != null )
                {
                    serverProcess.EnableRaisingEvents = false;
                    serverProcess.Exited -= this.OnPipeProcessExited;
                    serverProcess.Dispose();
                }

                // Release pipe availability event.
                pipeAvailableEvent.Close();
            }
        }


        /// <summary>
        /// Four-part file version of the assembly holding this task; ExecutePipeClient compares it
        /// with PostSharp.Sdk.dll.
        /// </summary>
        public static string GetCurrentLibraryVersion()
        {
            return GetFileVersion( typeof( PostSharp30 ).Assembly.Location );
        }

        /// <summary>
        /// Formats major.minor.build.private from the file's version resource as four numbers
        /// joined by dots, so two files compare equal only when all four parts match.
        /// </summary>
        public static string GetFileVersion( string path )
        {
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo( path );

            string version = string.Format( "{0}.{1}.{2}.{3}", fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart );
            return version;
        }





        /// <summary>
        /// Manages the event when the project is in pipe mode and the pipe server
        /// process exits without our calling.
        /// </summary>
        private void OnPipeProcessExited( object sender, EventArgs e )
        {
            // Sets the event if the pipe server process exits.
            this.pipeServerExitedEvent.Set();
        }


        /// <summary>
        /// Errors, fatal errors and warnings go through the structured MSBuild API with the
        /// subcategory "postsharp", so they carry a file, line and column. Other severities are
        /// formatted as text and logged at an importance matching their severity.
        /// </summary>
        private void PrintMessage( PipeMessagePacket message )
        {
            string solutionFileName;
            this.properties.TryGetValue( "MSBuildProjectFullPath", out solutionFileName );

            // With no location in the message, the MSBuild project path from Properties is used,
            // or "POSTSHARP" when that property was not given.
            string fileName = string.IsNullOrEmpty( message.LocationFile ) ? ( solutionFileName ?? "POSTSHARP" ) : message.LocationFile;
            int line = message.LocationLine;
            int column = message.LocationColumn;


            switch ( message.Severity )
            {
                case PipeMessageSeverity.Error:
                case PipeMessageSeverity.Fatal:
                    this.Log.LogError( "postsharp", message.MessageId, message.HelpLink, fileName, line, column, 0, 0, message.MessageText ?? "" );
                    return;

                case PipeMessageSeverity.Warning:
                    this.Log.LogWarning( "postsharp", message.MessageId, message.HelpLink, fileName, line, column, 0, 0, message.MessageText ?? "" );
                    return;


                default:
                    string format;
                    if ( column != 0 )
                    {
                        format = "{0}({1},{2}): {3} {4}: {5}";
                    }
                    else if ( line != 0 )
                    {
                        format = "{0}({1}): {3} {4}: {5}";
                    }
                    else if ( !string.IsNullOrEmpty( fileName ) )
                    {
                        format = "{0}: {3} {4}: {5}";
                    }
                    else
                    {
                        format = "{3} {4}: {5}";
                    }

                    // ImportantInfo is shown as "message"; other severities use their lowercase
                    // enum name, such as "info" or "debug".
                    string severity = message.Severity == PipeMessageSeverity.ImportantInfo ? "message" : message.Severity.ToString().ToLowerInvariant();

                    string text = string.Format( format,
                                                 message.LocationFile,
                                                 line,
                                                 column,
                                                 severity,
                                                 message.MessageId,
                                                 message.MessageText ?? ""
                        );

                    // A severity that matches none of these cases is formatted but never logged.
                    switch ( message.Severity )
                    {
                        case PipeMessageSeverity.ImportantInfo:
                            this.Log.LogMessage( MessageImportance.High, text );
                            break;

                        case PipeMessageSeverity.Info:
                            this.Log.LogMessage( MessageImportance.Normal, text );
                            break;

                        case PipeMessageSeverity.Debug:
                        case PipeMessageSeverity.Verbose:
                            this.Log.LogMessage( MessageImportance.Low, text );
                            break;

                        case PipeMessageSeverity.CommandLine:
                            this.Log.LogCommandLine( MessageImportance.Normal, text );
                            break;
                    }

                    return;
            }
        }

        /// <summary>
        /// Lazy iterator, so the parse log lines appear only while the caller enumerates it.
        /// Entries are split on ';', trimmed as a whole and skipped when empty, then split at the
        /// first '='. For example "A=1; B ;C=x=y" yields (A,"1"), (B,""), (C,"x=y"). A null input
        /// yields nothing.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> ParseNameValuePairs( string s, string name )
        {
            if ( s != null )
            {
                foreach ( string property in s.Split( ';' ) )
                {
                    string trimmedProperty = property.Trim( trimmableChars );
                    if ( trimmedProperty.Length == 0 )
                        continue;

                    this.Log.LogMessage( MessageImportance.Low, "Parsing {1}: {{{0}}}.", trimmedProperty, name );
                    // Only the whole entry is trimmed, so in "A = 1" the name keeps its trailing
                    // space and the value its leading space.
                    int equal = trimmedProperty.IndexOf( '=' );
                    string nameNode, valueNode;
                    if ( equal < 0 )
                    {
                        nameNode = trimmedProperty;
                        valueNode = "";
                    }
                    else
                    {
                        nameNode = trimmedProperty.Substring( 0, equal );
                        valueNode = trimmedProperty.Substring( equal + 1 );
                    }

                    yield return new KeyValuePair<string, string>( nameNode, valueNode );
                }
            }
        }

        /// <summary>
        /// Walks from the MSBuild project's folder up to the root and collects every
        /// postsharp.config found. Inserting at index 0 puts the outermost folder first: for
        /// C:\a\b\p.proj with configs in C:\ and C:\a\b, the list starts with C:\postsharp.config,
        /// then C:\a\b\postsharp.config, then the Projects items.
        /// </summary>
        private List<string> GetProjects()
        {
            List<string> assemblyFiles = new List<string>();

            if ( this.MSBuildProjectFile != null )
            {
                string directory = Path.GetDirectoryName( Path.GetFullPath( this.MSBuildProjectFile ) );
                while ( directory != null )
                {
                    string configFile = Path.Combine( directory, "postsharp.config" );
                    if ( File.Exists( configFile ) )
                    {
                        assemblyFiles.Insert( 0, configFile );
                    }

                    // GetDirectoryName returns null at the root, which ends the walk.
                    directory = Path.GetDirectoryName( directory );
                } // while
            }

            if ( this.Projects != null )
            {
                foreach ( ITaskItem projFile in this.Projects )
                {
                    assemblyFiles.Add( projFile.ItemSpec );
                }
            }
            return assemblyFiles;
        }


        /// <summary>
        /// Builds the argument list shared by process mode and pipe mode. Input always comes first,
        /// followed by each config or project file as /X:, then flags, properties, add-ins,
        /// tracing, message lists and the metrics file.
        /// </summary>
        private List<string> GetCommandLineArguments()
        {
            List<string> arguments = new List<string>( 16 );
            arguments.Add( this.Input );

            foreach ( string configFile in this.GetProjects() )
            {
                this.Log.LogMessage( MessageImportance.Low, "Using PostSharp configuration file: \"{0}\".", configFile );

                arguments.Add( string.Format( "/X:{0}", configFile ) );
            }

            if ( this.NoLogo )
                arguments.Add( "/NoLogo" );

            if ( this.AttachDebugger )
                arguments.Add( "/Attach" );

            if ( this.DisableReflection )
                arguments.Add( "/NoReflection" );

            if ( this.DisableSystemBindingPolicies )
                arguments.Add( "/NoSystemBindingPolicies" );

            // All whitespace is removed from the license, so a key wrapped over several lines
            // becomes one token.
            if ( !string.IsNullOrEmpty( this.License ) )
                arguments.Add( string.Format( "/L:{0}", CleanLicenseString( this.License ) ) );

            if ( !string.IsNullOrEmpty( this.CompatibilityLevel ) )
                arguments.Add( string.Format( "/C:{0}", this.CompatibilityLevel ) );

            // One /P:name=value argument per parsed property, in dictionary enumeration order.
            foreach ( KeyValuePair<string, string> property in this.properties )
            {
                arguments.Add( string.Format( "/P:{0}={1}", property.Key, property.Value ) );
            }

            if ( this.AddIns != null )
            {
                foreach ( ITaskItem addInItem in this.AddIns )
                {
                    string path = addInItem.GetMetadata( "FullPath" );
                    arguments.Add( string.Format( "/A:\"{0}\"", path ) );
                }
            }

            if ( this.TraceCategories != null )
            {

                // Each category is trimmed with trimmableChars before it becomes a /T: argument.
                foreach ( string category in this.TraceCategories.Split( ';' ) )
                {
                    this.Log.LogMessage( MessageImportance.Low, "Trace category {{{0}}} shall be enabled.", category.Trim( trimmableChars ) );
                    arguments.Add( string.Format( "/T:{0}", category.Trim( trimmableChars ) ) );
                }
            }

            if ( this.FailOnUnexpectedMessage )
            {
                arguments.Add( "/u" );
            }

            if ( !string.IsNullOrEmpty( this.ExpectedMessages ) )
            {
                // ExpectedMessages, DisabledMessages and EscalatedMessages are each split on ';'
                // and emitted as /E:, /D: and /S: respectively.
                foreach ( string messageId in this.ExpectedMessages.Split( ';' ) )
                {
                    this.Log.LogMessage( MessageImportance.Low, "Message {{{0}}} shall be expected.", messageId.Trim( trimmableChars ) );
                    arguments.Add( string.Format( "/E:{0}", messageId.Trim( trimmableChars ) ) );
                }
            }

            if ( !string.IsNullOrEmpty( this.DisabledMessages ) )
            {
                foreach ( string messageId in this.DisabledMessages.Split( ';' ) )
                {
                    arguments.Add( string.Format( "/D:{0}", messageId.Trim( trimmableChars ) ) );
                }
            }

            if ( !string.IsNullOrEmpty( this.EscalatedMessages ) )
            {
                foreach ( string messageId in this.EscalatedMessages.Split( ';' ) )
                {
                    arguments.Add( string.Format( "/S:{0}", messageId.Trim( trimmableChars ) ) );
                }
            }

            if ( !string.IsNullOrEmpty( this.MetricsFile ) )
            {
                arguments.Add( string.Format( "/M:{0}", this.MetricsFile ) );
            }

            // Only Native receives the merged config as an argument; the pipe server gets it when
            // it is started, and Managed does not receive it here.
            if ( string.Equals( this.Host, "Native", StringComparison.OrdinalIgnoreCase ) && !string.IsNullOrEmpty( this.hostAppConfig ) )
            {
                arguments.Add( string.Format( "/config" ) );
                arguments.Add( this.hostAppConfig );
            }

            return arguments;
        }
        /// <override />
        protected override string GenerateCommandLineCommands()
        {
            // Joins the arguments with spaces and wraps any argument that does not match
            // allowedUnquoted in double quotes. When a quoted argument ends in a backslash, a
            // space is added before the closing quote so that the backslash is not read as
            // escaping it: C:\My Dir\ becomes "C:\My Dir\ ".
            StringBuilder compiledCommands = new StringBuilder();
            List<string> arguments = this.GetCommandLineArguments();

            for ( int i = 0; i < arguments.Count; i++ )
            {
                {
                    if ( i > 0 ) compiledCommands.Append( ' ' );
                    bool useQuote = !allowedUnquoted.IsMatch( arguments[i] );
                    if ( useQuote ) compiledCommands.Append( '\"' );
                    compiledCommands.Append( arguments[i] );
                    if ( useQuote && arguments[i].EndsWith( @"\" ) ) compiledCommands.Append( ' ' );
                    if ( useQuote ) compiledCommands.Append( '\"' );
                }
            }
            return compiledCommands.ToString();
        }
        /// <summary>
        /// Gets or sets the alternate tool directory.
        /// </summary>
        public string ToolDirectory { get; set; }

        /// <summary>
        /// Examples with TargetPlatform "4.0-x86": managed gives postsharp.4.0-x86-cil.exe, native
        /// gives postsharp.4.0-x86.exe, and pipeserver gives postsharp.srv.4.0-x86.exe. Any other
        /// Host throws.
        /// </summary>
        protected override string ToolName
        {
            get
            {
                string executable, suffix;
                switch ( this.Host.ToLowerInvariant() )
                {
                    case "managed":
                        executable = "postsharp.";
                        suffix = "-cil";
                        break;

                    case "native":
                        executable = "postsharp.";
                        suffix = "";
                        break;

                    case "pipeserver":
                        executable = "postsharp.srv.";
                        suffix = "";
                        break;

                    default:
                        throw new Exception( "Invalid value for property Host." );
                }

                return executable + this.TargetPlatform + suffix + ".exe";
            }
        }

        /// <summary>
        /// Removes every char.IsWhiteSpace character wherever it appears, not only at the ends.
        /// </summary>
        private static string CleanLicenseString( string s )
        {
            StringBuilder builder = new StringBuilder( s.Length );
            foreach ( char c in s )
            {
                if ( !char.IsWhiteSpace( c ) )
                    builder.Append( c );
            }

            return builder.ToString();
        }

        /// <summary>
        /// Exposes the unattended result that the static constructor computed once.
        /// </summary>
        internal static bool IsUnattended()
        {
            return isProcessUnattended;
        }
    }
}
