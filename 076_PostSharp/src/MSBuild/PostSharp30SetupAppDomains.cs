/*
 * Prepares, once per solution build, the per-target-framework files that PostSharp's shared host
 * app domains load, and returns the files for the current project. Execute derives a directory
 * from the solution path and compares the stored build ID with SolutionBuildId. Only on a
 * mismatch, and under a cross-process lock, does it extract the tools and call
 * CreateAppDomainsConfiguration. That method asks MSBuild to evaluate each solution project that
 * imports PostSharp.targets and merges the results into one ProjectConfig per target framework
 * moniker. It then writes a binding-redirect .config and a search-path file for each moniker,
 * which Execute reads back for its own moniker.
 */
namespace PostSharp.MSBuild
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
#pragma warning disable 436
using Microsoft.Build.Framework;
    using Microsoft.Build.Utilities;
    using PostSharp.Compiler.Client;
    using PostSharp.Sdk.Utilities;
    using SysPath = System.IO.Path;
    using System.Linq;
    using System.Xml.Linq;
    using System.Text;
    using System.Threading;
    using System.Reflection;

    /// <summary>
    /// Task that sets up multiple app domains, one for each target framework (shared host strategy).
    /// </summary>
    public sealed class PostSharp30SetupAppDomains : BaseTask, ICancelableTask
    {
        /// <summary>
        /// The name of the folder where tools are extracted.
        /// </summary>
        private const string PostSharpTempDirectoryName = "PostSharp";
        /// <summary>
        /// The name of the folder of the current build configuration.
        /// </summary>
        private const string SolutionBuildDirectoryName = "SolutionBuild";
        /// <summary>
        /// The name of the file that contains the ID of the last build.
        /// </summary>
        private const string BuildIdFileName = "BuildId.txt";
        /// <summary>
        /// Project target name that gets the binding redirects.
        /// </summary>
        private const string GetBindingRedirectsTarget = "PostSharp30GetBindingRedirects";
        /// <summary>
        /// Project target name that gets the target framework moniker.
        /// </summary>
        private const string GetTargetFrameworkMonikerTarget = "GetTargetFrameworkMoniker";
        /// <summary>
        /// Project target name that gets the search path
        /// </summary>
        private const string GetSearchPathTarget = "PostSharp30GetSearchPath";
        /// <summary>
        /// Directory of the current build configuration.
        /// </summary>
        private string buildConfigDirectory;
        /// <summary>
        /// Utility that extracts and points to the tools.
        /// </summary>
        private readonly BuildToolsHelper buildToolsHelper;

        /// <summary>
        /// Solution build ID.
        /// </summary>
        [Required]
        public string SolutionBuildId {
            get;
            set;
        }

        /// <summary>
        /// Fingerprint of the solution build configuration contents.
        /// </summary>
        [Required]
        public string SolutionConfigurationContents { get; set; }
        /// <summary>
        /// Path of the current solution file.
        /// </summary>
        [Required]
        public string SolutionPath { get; set; }
        /// <summary>
        /// Target framework moniker of the current project.
        /// </summary>
        [Required]
        public string TargetFrameworkMoniker { get; set; }
        /// <summary>
        /// Path of the shared host configuration file.
        /// </summary>
        [Output]
        public string SharedHostConfigurationFile { get; set; }
        /// <summary>
        /// Shared search paths.
        /// </summary>
        [Output]
        public ITaskItem[] SharedSearchPaths { get; set; }
        /// <summary>
        /// Passed to BuildToolsHelper.GetToolPath to locate the pipe server host, whose .config
        /// redirects are merged into every domain.
        /// </summary>
        [Required]
        public string TargetPlatform { get; set; }
        /// <summary>
        /// Forwards to buildToolsHelper, so the helper must already exist when MSBuild assigns task
        /// parameters; the constructor creates it for that reason.
        /// </summary>
        public string ToolDirectory {
            get { return this.buildToolsHelper.ToolDirectory; }
            set { this.buildToolsHelper.ToolDirectory = value; }
        }

        public string ProgramDataDirectory {
            get { return this.buildToolsHelper.ProgramDataDirectory; }
            set { this.buildToolsHelper.ProgramDataDirectory = value; }
        }

        public int MutexTimeout {
            get { return this.buildToolsHelper.MutexTimeout; }
            set { this.buildToolsHelper.MutexTimeout = value; }
        }

        /// <summary>
        /// Cancellation source.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Initializes a new instance of the <see cref="PostSharp30SetupAppDomains"/> class.
        /// </summary>
        public PostSharp30SetupAppDomains()
        {
            // The helper logs through this task, so extraction messages and errors appear in the
            // build log.
            this.buildToolsHelper = new BuildToolsHelper( new LogAdapter( this ) );
        }

        /// <inheritdoc />
        public override bool Execute()
        {
            // MD5 only turns the solution path into a short folder name; FormatHex keeps the first
            // 8 of its 16 bytes, giving 16 lowercase hex characters.
            using ( var md5 = new PostSharp.Sdk.Utilities.MD5Managed() )
            {
                // Every project of the same solution gets the same folder under
                // %TEMP%\PostSharp\SolutionBuild, so they share the generated files.
                this.buildConfigDirectory = SysPath.Combine( SysPath.GetTempPath(), PostSharpTempDirectoryName, SolutionBuildDirectoryName,
                FormatHex( md5.ComputeHash( Encoding.UTF8.GetBytes( this.SolutionPath ) ) ) );
            }

            // First check without the lock, so that projects built after the configuration exists
            // skip the lock entirely.
            if ( !string.Equals( this.GetLastSolutionBuildId(), this.SolutionBuildId, StringComparison.Ordinal ) )
            {
                // Waits with no timeout and no cancellation, so a concurrent build of the same
                // solution blocks here until its holder finishes.
                using (AcquireExclusiveAccess( this.buildConfigDirectory ))
                {
                    // Checked again inside the lock because another process may have finished the
                    // generation while this one was waiting.
                    if (!string.Equals(this.GetLastSolutionBuildId(), this.SolutionBuildId, StringComparison.Ordinal))
                    {
                        if (!this.buildToolsHelper.Extract(this.cancellationTokenSource.Token))
                        {
                            // The build ID is not written on failure, so the next run retries
                            // extraction and generation.
                            return false;
                        }
                        this.CreateAppDomainsConfiguration();
                        // Written last, so a failure in extraction or generation leaves the old ID
                        // and forces regeneration next time.
                        this.UpdateLastSolutionBuildId();
                    }
                }
            }

            // Outputs the path only; the file is one CreateAppDomainsConfiguration wrote for this
            // moniker in this or an earlier build.
            this.SharedHostConfigurationFile = this.GetBindingRedirectsFilename( this.TargetFrameworkMoniker );

            // The file ends with ';', so "C:\a;C:\b;" splits into "C:\a", "C:\b" and an empty
            // entry, which the filter below drops.
            string[] paths = File.ReadAllText( this.GetSearchPathsFilename( this.TargetFrameworkMoniker ) ).Split( ';' );
            this.SharedSearchPaths = paths.Where( p => !string.IsNullOrWhiteSpace( p ) ).Select( p => (ITaskItem) new TaskItem( p ) ).ToArray();

            return true;
        }

        public void Cancel()
        {
            // The token reaches only buildToolsHelper.Extract; once extraction is done, cancelling
            // no longer stops the task.
            this.cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Gets content of the file at <see cref="BuildIdFileName"/>.
        /// </summary>
        private string GetLastSolutionBuildId()
        {
            string filename = SysPath.Combine( this.buildConfigDirectory, BuildIdFileName );
            // A missing file yields null, which never equals the required SolutionBuildId, so the
            // first build always generates.
            if ( !File.Exists( filename ) )
                return null;

            // Trim tolerates a trailing newline or spaces around the stored ID.
            return File.ReadAllText( filename ).Trim();
        }

        /// <summary>
        /// Updates content of the file at <see cref="BuildIdFileName"/>.
        /// </summary>
        private void UpdateLastSolutionBuildId()
        {
            string filename = SysPath.Combine( this.buildConfigDirectory, BuildIdFileName );
            File.WriteAllText( filename, this.SolutionBuildId );
        }

        /// <summary>
        /// Generates all per-moniker files in one pass over the solution and overwrites files from
        /// earlier builds for the same monikers.
        /// </summary>
        private void CreateAppDomainsConfiguration()
        {
            Directory.CreateDirectory( this.buildConfigDirectory );

            // Enumerate projects and process them to extract the information.
            Dictionary<string, ProjectConfig> domainConfigs = new Dictionary<string, ProjectConfig>();
            // Reads the solution configuration XML and leaves out projects marked
            // BuildProjectInSolution="False", matched case-insensitively; projects without that
            // attribute are kept.
            var projectConfigurations = XDocument.Parse( this.SolutionConfigurationContents )
                .Root.Elements( "ProjectConfiguration" )
                .Where( e => !string.Equals( (string) e.Attribute( "BuildProjectInSolution" ), "False", StringComparison.OrdinalIgnoreCase ) );
            foreach ( var projectConfiguration in projectConfigurations )
            {
                var projectPath = (string) projectConfiguration.Attribute( "AbsolutePath" );
                // The element text has the form "Configuration|Platform"; splitting into at most
                // two parts means "Debug|Any CPU" gives "Debug" and "Any CPU", while empty text
                // gives empty strings for both.
                var configPlatform = !string.IsNullOrEmpty(projectConfiguration.Value) ? projectConfiguration.Value.Split(new[] {'|'}, 2) : null;
                var configuration =  configPlatform != null && configPlatform.Length >= 1 ? configPlatform[0] : string.Empty;
                var platform = configPlatform != null && configPlatform.Length >= 2 ? configPlatform[1] : string.Empty;
                var projectConfig = this.ProcessProject( projectPath, configuration, platform );

                // Null means the project does not import PostSharp.targets or its targets failed;
                // it then adds nothing to any domain.
                if ( projectConfig == null )
                {
                    continue;
                }

                ProjectConfig domainConfig;
                // Projects sharing a moniker share one domain config, so their redirects and
                // search paths are merged.
                if ( !domainConfigs.TryGetValue( projectConfig.TargetFrameworkMoniker, out domainConfig ) )
                {
                    domainConfig = new ProjectConfig {TargetFrameworkMoniker = projectConfig.TargetFrameworkMoniker};
                    domainConfigs[projectConfig.TargetFrameworkMoniker] = domainConfig;
                }

                foreach ( var bindingRedirect in projectConfig.BindingRedirects )
                {
                    // AddBindingRedirect keeps the higher version, so the merged redirect suits
                    // the project that needs the newest assembly.
                    domainConfig.AddBindingRedirect( bindingRedirect.Key, bindingRedirect.Value );
                }

                domainConfig.SearchPaths.UnionWith(projectConfig.SearchPaths);
            }

            // Add binding redirects of the pipe server host to all domains
            string msbuildExe = this.buildToolsHelper.GetToolPath(HostKind.PipeServer, this.TargetPlatform) + ".config";
            // Redirects from the pipe server host's own .config, applied to every domain.
            List<KeyValuePair<AssemblyName, Version>> msbuildRedirects = new List<KeyValuePair<AssemblyName, Version>>();
            {
                NameTable nt = new NameTable();
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(nt);
                // The assemblyBinding elements live in the asm.v1 namespace, so XPath has to
                // address them through a bound prefix such as "a".
                nsmgr.AddNamespace("a", "urn:schemas-microsoft-com:asm.v1");
                XmlDocument doc = new XmlDocument(nt);
                // With no resolver, the .config is loaded without fetching external DTDs or
                // entities.
                doc.XmlResolver = null;
                doc.Load(msbuildExe);
                
                // Each dependentAssembly is expected to hold an assemblyIdentity with name and
                // publicKeyToken attributes and a bindingRedirect with newVersion; the lines below
                // read them without null checks.
                XmlNodeList nodes = doc.SelectNodes("/configuration/runtime/a:assemblyBinding/a:dependentAssembly", nsmgr);
                foreach(XmlElement node in nodes)
                {
                    XmlNode assemblyIdentityNode = node.SelectSingleNode("a:assemblyIdentity", nsmgr);
                    XmlNode bindingRedirectNode = node.SelectSingleNode("a:bindingRedirect", nsmgr);
                    // Only name and token go into the AssemblyName, matching what
                    // AssemblyNameEqualityComparer compares.
                    AssemblyName assemblyName = new AssemblyName(string.Format("{0}, PublicKeyToken={1}", assemblyIdentityNode.Attributes["name"].Value, assemblyIdentityNode.Attributes["publicKeyToken"].Value));
                    Version newVersion = Version.Parse(bindingRedirectNode.Attributes["newVersion"].Value);
                    msbuildRedirects.Add(new KeyValuePair<AssemblyName, Version>(assemblyName, newVersion));
                }

                // Create the configuration for each domain
                foreach (ProjectConfig domainConfig in domainConfigs.Values)
                {
                    // Because AddBindingRedirect keeps the maximum, adding these after the project
                    // redirects gives the same result as adding them before.
                    foreach (var redirect in msbuildRedirects)
                    {
                        domainConfig.AddBindingRedirect(redirect.Key, redirect.Value);
                    }

                    this.WriteDomainBindingRedirects(domainConfig);
                    this.WriteDomainSearchPaths(domainConfig);
                }
            }
        }

        /// <summary>
        /// Processes a project and extracts application domain property.
        /// </summary>
        private ProjectConfig ProcessProject( string projectFile, string configuration, string platform )
        {
            // Logs every project considered, including those skipped below.
            this.Log.LogMessage( MessageImportance.Low, "Opening project '{0}', Configuration='{1}', Platform='{2}'.", projectFile, configuration, platform );

            ProjectConfig config = null;

            // Configuration and Platform come from the solution configuration, so each project is
            // evaluated as the solution build would evaluate it; PostSharpSolutionBuildId is
            // passed as an empty string.
            Hashtable globalProperties = new Hashtable
                                             {
                                                 {"PostSharpSolutionBuildId", string.Empty},
                                                 {"Configuration", configuration},
                                                 {"Platform", platform}
                                             };
            Hashtable targetOutputs = new Hashtable();

            var projectDocument = XDocument.Load( projectFile );
            // Looks only at Import elements in the project file itself, in the MSBuild 2003
            // namespace, whose Project path ends with PostSharp.targets in any case.
            bool hasPostSharp = projectDocument.Root.Descendants( XName.Get( "Import", "http://schemas.microsoft.com/developer/msbuild/2003" ) ).Any( e =>
                                                                  {
                                                                      var project = (string) e.Attribute( "Project" );
                                                                      return project != null && project.EndsWith(
                                                                                                    "PostSharp.targets",
                                                                                                    StringComparison.OrdinalIgnoreCase );
                                                                  } );

            if ( !hasPostSharp )
            {
                this.Log.LogMessage( MessageImportance.Low, "Skipping project '{0}'. PostSharp import was not found.", projectFile );
                return null;
            }

            this.Log.LogMessage( MessageImportance.Low, "Processing project '{0}', Configuration='{1}', Platform='{2}'.", projectFile, configuration, platform );
            // Runs the three targets in one call, and their outputs are collected in
            // targetOutputs, keyed by target name.
            bool success = this.BuildEngine.BuildProjectFile( projectFile, new[] { GetTargetFrameworkMonikerTarget, GetBindingRedirectsTarget, GetSearchPathTarget }, globalProperties, targetOutputs );
            if ( success )
            {
                config = new ProjectConfig();
                // Uses the first item returned by the moniker target as the domain key.
                config.TargetFrameworkMoniker = ((ITaskItem[]) targetOutputs[GetTargetFrameworkMonikerTarget])[0].ItemSpec;

                var bindingRedirects = targetOutputs[GetBindingRedirectsTarget] as ITaskItem[];
                if ( bindingRedirects != null )
                {
                    foreach ( var item in bindingRedirects )
                    {
                        // ItemSpec is read as an assembly display name and MaxVersion metadata as
                        // the redirect target; unparsable values throw here.
                        AssemblyName assemblyName = new AssemblyName( item.ItemSpec );

                        Version maxVersion = new Version( item.GetMetadata( "MaxVersion" ) );
                        config.AddBindingRedirect( assemblyName, maxVersion );
                    }
                }

                var searchPaths = targetOutputs[GetSearchPathTarget] as ITaskItem[];
                if ( searchPaths != null )
                {
                    // FullPath metadata gives absolute paths; the HashSet drops duplicates.
                    config.SearchPaths.UnionWith( searchPaths.Select( item => item.GetMetadata( "FullPath" ) ) );
                }
            }

            // Stays null when BuildProjectFile failed, so a project whose targets fail is skipped
            // by the caller.
            return config;
        }

        /// <summary>
        /// Gets the path of the .config file containing runtime binding redirects for a given target framework.
        /// </summary>
        /// <param name="targetFramework">Target framework moniker, e.g. <c>.NETFramework,Version=v1.1</c>.</param>
        private string GetBindingRedirectsFilename( string targetFramework )
        {
            // For ".NETFramework,Version=v4.5" this gives
            // "<buildConfigDirectory>\.NETFramework,Version=v4.5.config".
            return SysPath.Combine( this.buildConfigDirectory, targetFramework + ".config" );
        }

        private string GetSearchPathsFilename( string targetFramework )
        {
            // Gives "<moniker>.path.cfg" in the same directory as the .config, with the same
            // moniker as its key.
            return SysPath.Combine( this.buildConfigDirectory, targetFramework + ".path.cfg" );
        }

        /// <summary>
        /// Writes the content of the .config file used by a PostSharp app domain.
        /// </summary>
        private void WriteDomainBindingRedirects( ProjectConfig domainConfig )
        {
            // Writes an application configuration file of the standard runtime/assemblyBinding
            // form that the domain loads.
            string filename = this.GetBindingRedirectsFilename( domainConfig.TargetFrameworkMoniker );

            using ( XmlWriter xw = XmlWriter.Create( filename, new XmlWriterSettings {Indent = true} ) )
            {
                xw.WriteStartDocument();

                xw.WriteStartElement( "configuration" );
                xw.WriteStartElement( "runtime" );
                // The namespace declared here applies to the child elements written below, as the
                // runtime expects.
                xw.WriteStartElement( "assemblyBinding", "urn:schemas-microsoft-com:asm.v1" );

                foreach ( var bindingRedirect in domainConfig.BindingRedirects )
                {
                    xw.WriteStartElement( "dependentAssembly" );

                    xw.WriteStartElement( "assemblyIdentity" );
                    xw.WriteAttributeString( "name", bindingRedirect.Key.Name );
                    xw.WriteAttributeString( "publicKeyToken", FormatHex( bindingRedirect.Key.GetPublicKeyToken() ) );
                    xw.WriteEndElement();

                    xw.WriteStartElement( "bindingRedirect" );
                    xw.WriteAttributeString( "oldVersion", string.Format( "0.0.0.0-{0}", bindingRedirect.Value ) );
                    xw.WriteAttributeString( "newVersion", bindingRedirect.Value.ToString() );
                    xw.WriteEndElement();

                    xw.WriteEndElement();
                }

                // Closes assemblyBinding and then runtime; WriteEndDocument closes the
                // configuration element still open.
                xw.WriteEndElement();
                xw.WriteEndElement();
                xw.WriteEndDocument();
            }
        }

        /// <summary>
        /// Writes the search path file used by a PostSharp app domain.
        /// </summary>
        private void WriteDomainSearchPaths( ProjectConfig domainConfig )
        {
            // Writes the paths as one line separated by ';', the format Execute splits.
            string filename = this.GetSearchPathsFilename( domainConfig.TargetFrameworkMoniker );

            using ( TextWriter tw = File.CreateText( filename ) )
            {
                foreach ( var path in domainConfig.SearchPaths )
                {
                    tw.Write( path );
                    // Each path is followed by ';', including the last, so Execute filters out the
                    // empty entry at the end.
                    tw.Write( ";" );
                }
            }
        }

        /// <summary>
        /// Formats exactly the first 8 bytes as lowercase two-digit hex, e.g. 0x0A, 0xFF gives
        /// "0aff"; this fits both the 8-byte public key token and the folder name taken from the
        /// MD5 hash.
        /// </summary>
        private static string FormatHex( byte[] hash )
        {
            var sb = new StringBuilder( hash.Length * 2 );
            for ( int i = 0; i < 8; i++ )
            {
                var val = hash[i];
                sb.AppendFormat( "{0:x2}", (int) val );
            }

            return sb.ToString();
        }

        /// <summary>
        /// Holds information about a project that must be known for all projects that use
        /// the same target framework.
        /// </summary>
        private class ProjectConfig
        {
            /// <summary>
            /// Key of the domain; projects with equal monikers share one ProjectConfig in
            /// CreateAppDomainsConfiguration.
            /// </summary>
            public string TargetFrameworkMoniker {
                get;
                set;
            }

            /// <summary>
            /// Keyed by name and public key token only, so two versions of one assembly share a
            /// single entry.
            /// </summary>
            public Dictionary<AssemblyName, Version> BindingRedirects { get; private set; }

            /// <summary>
            /// Unordered, so the order of paths in the written file is not defined.
            /// </summary>
            public HashSet<string> SearchPaths { get; set; }

            public ProjectConfig()
            {
                this.BindingRedirects = new Dictionary<AssemblyName, Version>( AssemblyNameEqualityComparer.Instance );
                this.SearchPaths = new HashSet<string>();
            }

            public void AddBindingRedirect( AssemblyName assemblyName, Version newVersion )
            {
                Version existing;

                if ( this.BindingRedirects.TryGetValue( assemblyName, out existing ) )
                {
                    if ( newVersion > existing )
                        this.BindingRedirects[assemblyName] = newVersion;
                }
                else
                {
                    this.BindingRedirects.Add( assemblyName, newVersion );
                }
            }
        }

        /// <summary>
        /// <see cref="IEqualityComparer{T}"/> for <see cref="AssemblyName"/>.
        /// </summary>
        private class AssemblyNameEqualityComparer : IEqualityComparer<AssemblyName>
        {
            /// <summary>
            /// One shared instance, since the comparer has no state.
            /// </summary>
            public static AssemblyNameEqualityComparer Instance = new AssemblyNameEqualityComparer();

            public bool Equals( AssemblyName x, AssemblyName y )
            {
                if ( ReferenceEquals( x, y ) )
                    return true;

                if ( x == null || y == null )
                    return false;

                // Names are compared ordinally and case-sensitively; version and culture are
                // ignored.
                if ( !string.Equals( x.Name, y.Name ) )
                    return false;

                // Tokens are byte arrays, so they are compared by content and not by reference.
                if ( !((IStructuralEquatable) x.GetPublicKeyToken()).Equals( y.GetPublicKeyToken(), StructuralComparisons.StructuralEqualityComparer ) )
                    return false;

                return true;
            }

            public int GetHashCode( AssemblyName obj )
            {
                if ( obj == null )
                    return 0;

                int hash = obj.Name.GetHashCode();
                // Combines the same two parts that Equals compares, so names that Equals treats as
                // equal get equal hash codes.
                hash = 31*hash + ((IStructuralEquatable) obj.GetPublicKeyToken()).GetHashCode( StructuralComparisons.StructuralEqualityComparer );

                return hash;
            }
        }

        /// <summary>
        /// Locks on the build configuration directory so concurrent builds of one solution, even in
        /// other processes, generate the files one at a time; the caller's using block disposes the
        /// returned object.
        /// </summary>
        public static IDisposable AcquireExclusiveAccess(string buildConfigDirectory)
        {
            InnerLockHelper cacheLock = new InnerLockHelper(buildConfigDirectory);
            // No cancellation and an unbounded wait, so Cancel does not interrupt waiting here.
            return cacheLock.AcquireExclusiveAccess(CancellationToken.None, TimeSpan.MaxValue);
        }

        private class InnerLockHelper : GlobalDirectoryLockHelper
        {
            public InnerLockHelper(string directory)
                : base(directory)
            {
            }

            protected override void ReportMutexException(string mutexName, Exception ex)
            {
                // Rethrows mutex failures with the mutex name, stopping Execute.
                throw new Exception(string.Format("Exception for mutex {0}: {1}", mutexName, ex.Message), ex);
            }
        }

    }

}
