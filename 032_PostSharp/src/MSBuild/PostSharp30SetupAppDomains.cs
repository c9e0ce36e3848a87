/*
 * Prepares, once per solution build, shared binding redirect and search path files for each target
 * framework used by the solution's PostSharp projects, and returns the pair for this project's
 * framework. Execute derives a per-solution cache directory under the temp path. It regenerates
 * the files only when BuildId.txt there differs from SolutionBuildId, and does so under a
 * cross-process lock: extract tools, run CreateAppDomainsConfiguration, then stamp the id. That
 * method builds each enabled project through three targets, merges the results per framework in
 * ProjectConfig objects, and adds the pipe server's own redirects. It then writes one .config and
 * one .path.cfg per framework. buildConfigDirectory is set first in Execute, and every file helper
 * reads it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;
using PostSharp;
using PostSharp.Compiler.Client;
using PostSharp.Sdk.Utilities;

#pragma warning disable CA1416

namespace PostSharp.MSBuild
{
    public sealed class PostSharp30SetupAppDomains : BaseTask, ICancelableTask
    {
        private const string PostSharpTempDirectoryName = "PostSharp";
        private const string SolutionBuildDirectoryName = "SolutionBuild";
        private const string BuildIdFileName = "BuildId.txt";

        /// <summary>
        /// Target names passed to BuildProjectFile; the same strings are the keys under which the
        /// engine returns each target's outputs in ProcessProject.
        /// </summary>
        private const string GetBindingRedirectsTarget = "PostSharp30GetBindingRedirects";
        private const string GetTargetFrameworkMonikerTarget = "GetTargetFrameworkMoniker";
        private const string GetSearchPathTarget = "PostSharp30GetSearchPath";

        /// <summary>
        /// Compared with the trimmed content of BuildId.txt; any difference forces regeneration of
        /// the shared files.
        /// </summary>
        [Required]
        public string SolutionBuildId { get; set; }

        /// <summary>
        /// XML whose root holds ProjectConfiguration elements with AbsolutePath and
        /// BuildProjectInSolution attributes and a "Configuration|Platform" text value.
        /// </summary>
        [Required]
        public string SolutionConfigurationContents { get; set; }

        [Required]
        public string SolutionPath { get; set; }

        /// <summary>
        /// Selects which generated files Execute reports; if no enabled project produced this
        /// framework, reading its search path file throws.
        /// </summary>
        [Required]
        public string TargetFrameworkMoniker { get; set; }

        [Output]
        public string SharedHostConfigurationFile { get; set; }

        [Output]
        public ITaskItem[] SharedSearchPaths { get; set; }

        [Required]
        public string TargetPlatform { get; set; }

        public string ToolDirectory
        {
            get { return this.buildToolsHelper.ToolDirectory; }
            set { this.buildToolsHelper.ToolDirectory = value; }
        }

        public string ProgramDataDirectory
        {
            get { return this.buildToolsHelper.ProgramDataDirectory; }
            set { this.buildToolsHelper.ProgramDataDirectory = value; }
        }

        public int MutexTimeout
        {
            get { return this.buildToolsHelper.MutexTimeout; }
            set { this.buildToolsHelper.MutexTimeout = value; }
        }

        /// <summary>
        /// Holds one project's results from ProcessProject and also serves as the merged
        /// per-framework accumulator in CreateAppDomainsConfiguration.
        /// </summary>
        private class ProjectConfig
        {
            public string TargetFrameworkMoniker { get; set; }
            public Dictionary<AssemblyName, Version> BindingRedirects { get; private set; }

            public HashSet<string> SearchPaths { get; set; }

            public ProjectConfig()
            {
                BindingRedirects = new Dictionary<AssemblyName, Version>( AssemblyNameEqualityComparer.Instance );
                SearchPaths = new HashSet<string>();
            }

            public void AddBindingRedirect(AssemblyName assemblyName, Version newVersion)
            {
                if( BindingRedirects.TryGetValue( assemblyName, out Version existingVersion ) )
                {
                    if( newVersion > existingVersion )
                    {
                        BindingRedirects[assemblyName] = newVersion;
                    }
                }
                else
                {
                    BindingRedirects.Add( assemblyName, newVersion );
                }
            }

        }

        /// <summary>
        /// Two names are one key when their simple names match ordinally, case-sensitive, and their
        /// public key token bytes match, so differing versions or cultures share one redirect
        /// entry.
        /// </summary>
        private class AssemblyNameEqualityComparer : IEqualityComparer<AssemblyName>
        {
            public static AssemblyNameEqualityComparer Instance = new AssemblyNameEqualityComparer();

            public bool Equals( AssemblyName x, AssemblyName y )
            {
                if( ReferenceEquals( x, y ) )
                {
                    return true;
                }
                if( x == null || y == null )
                {
                    return false;
                }
                if( !string.Equals( x.Name, y.Name ) )
                {
                    return false;
                }
                var keyToken1 = x.GetPublicKeyToken();
                var keyToken2 = y.GetPublicKeyToken();
                var sc = System.Collections.StructuralComparisons.StructuralEqualityComparer;
                if(!((IStructuralEquatable) keyToken1).Equals(keyToken2,sc))
                {
                    return false;
                }
                return true;
            }

            public int GetHashCode( AssemblyName obj )
            {
                if( obj == null )
                {
                    return 0;
                }
                var hashCode = obj.Name.GetHashCode();
                var key = obj.GetPublicKeyToken();
                var sc = System.Collections.StructuralComparisons.StructuralEqualityComparer;
                var x = ((IStructuralEquatable) key).GetHashCode(sc);
                
                hashCode = unchecked(31 * hashCode + x);
                return hashCode;
            }
        }

        private readonly BuildToolsHelper buildToolsHelper;
        private readonly CancellationTokenSource cancellationTokenSource = new();
        /// <summary>
        /// Set at the start of Execute; GetLastSolutionBuildId, the filename helpers and the
        /// writers all build paths under it, so none may run earlier.
        /// </summary>
        private string buildConfigDirectory;

        public PostSharp30SetupAppDomains()
        {
            this.buildToolsHelper = new BuildToolsHelper( new LogAdapter( this ) );
        }

        public override bool Execute()
        {
            // The directory name is the hex of the first 8 bytes of the hash of the UTF-8 solution
            // path, so each distinct path string, even one differing only in case, gets its own
            // cache.
            using( var md5 = new MD5Managed() )
            {
                this.buildConfigDirectory = Path.Combine(
                    Path.GetTempPath(),
                    PostSharpTempDirectoryName,
                    SolutionBuildDirectoryName,
                    FormatHex( md5.ComputeHash(Encoding.UTF8.GetBytes(this.SolutionPath))) );
            }

            var lastSolutionBuildId = this.GetLastSolutionBuildId();
            // The unlocked check lets builds with an up-to-date cache skip the lock entirely.
            if( !string.Equals( lastSolutionBuildId, this.SolutionBuildId, StringComparison.Ordinal ) )
            {
                using( AcquireExclusiveAccess( this.buildConfigDirectory ) )
                {
                    // Rechecked under the lock because another process that held it may have just
                    // regenerated the files and stamped this same id.
                    if( !string.Equals( this.GetLastSolutionBuildId(), this.SolutionBuildId, StringComparison.Ordinal ) )
                    {
                        // On failure the stored id is left unchanged, so the next run tries again.
                        if( !this.buildToolsHelper.Extract( this.cancellationTokenSource.Token ) )
                        {
                            return false;
                        }

                        this.CreateAppDomainsConfiguration();
                        // Stamped last, so an exception during generation keeps the old id and
                        // forces regeneration next time.
                        this.UpdateLastSolutionBuildId();
                    }
                }
            }

            this.SharedHostConfigurationFile = this.GetBindingRedirectsFilename(this.TargetFrameworkMoniker);
            // Read outside the lock. Content such as "C:\a;C:\b;" ends with a separator, and the
            // empty entry it yields is dropped by the filter below.
            var projectSearchPathFileContent = File.ReadAllText(this.GetSearchPathsFilename( this.TargetFrameworkMoniker));
            this.SharedSearchPaths = projectSearchPathFileContent
                .Split( ';' )
                .Where( p => !string.IsNullOrWhiteSpace( p ) )
                .Select( p => (ITaskItem) new TaskItem( p ) )
                .ToArray();

            return true;
        }

        public void Cancel()
        {
            this.cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Returns null when the file is missing; that never equals the required SolutionBuildId,
        /// so a fresh directory always triggers generation.
        /// </summary>
        private string GetLastSolutionBuildId()
        {
            var buildIdFile = Path.Combine( this.buildConfigDirectory, BuildIdFileName );
            if( !File.Exists( buildIdFile ) )
            {
                return null;
            }
            return File.ReadAllText( buildIdFile ).Trim();
        }

        private void UpdateLastSolutionBuildId()
        {
            var buildIdFile = Path.Combine( this.buildConfigDirectory, BuildIdFileName );
            File.WriteAllText( buildIdFile, this.SolutionBuildId );
        }

        /// <summary>
        /// Runs only under the lock taken in Execute. Projects are grouped by the framework they
        /// report, so projects sharing a framework share one config file and one search path file.
        /// </summary>
        private void CreateAppDomainsConfiguration()
        {
            Directory.CreateDirectory( this.buildConfigDirectory );

            var domainConfigs = new Dictionary<string, ProjectConfig>();

            foreach( var item in XDocument.Parse( this.SolutionConfigurationContents ).Root.Elements( "ProjectConfiguration" )
                .Where( e => !string.Equals( (string) e.Attribute( "BuildProjectInSolution" ), "False", StringComparison.OrdinalIgnoreCase ) ) )
            {
                var projectFile = (string) item.Attribute( "AbsolutePath" );
                // Splits on the first '|' only: "Debug|AnyCPU" gives "Debug" and "AnyCPU", "Debug"
                // gives an empty platform, and an empty value leaves both empty.
                var parts = !string.IsNullOrEmpty( item.Value ) ? item.Value.Split( new[] { '|' }, 2 ) : null;
                var configuration = parts != null && parts.Length >= 1 ? parts[0] : string.Empty;
                var platform = parts != null && parts.Length >= 2 ? parts[1] : string.Empty;

                var domainConfig = this.ProcessProject( projectFile, configuration, platform );

                if( domainConfig != null )
                {
                    if( !domainConfigs.TryGetValue(
                            domainConfig.TargetFrameworkMoniker,
                            out var existingDomainConfig ) )
                    {
                        existingDomainConfig = new ProjectConfig { TargetFrameworkMoniker = domainConfig.TargetFrameworkMoniker };
                        domainConfigs[domainConfig.TargetFrameworkMoniker] = existingDomainConfig;
                    }

                    foreach( var assemblyBinding in domainConfig.BindingRedirects )
                    {
                        existingDomainConfig.AddBindingRedirect( assemblyBinding.Key, assemblyBinding.Value );
                    }

                    existingDomainConfig.SearchPaths.UnionWith( domainConfig.SearchPaths );
                }
            }

            // The pipe server's redirects are read from the .config file beside its executable and
            // added to every framework group below.
            var toolFileName = this.buildToolsHelper.GetToolPath( HostKind.PipeServer, this.TargetPlatform );
            var serverConfigurationFilename = toolFileName + ".config";
            var serverBindings = new List<KeyValuePair<AssemblyName, Version>>();

            var nameTable = new NameTable();
            var namespaceManager = new XmlNamespaceManager( nameTable );
            namespaceManager.AddNamespace( "a", "urn:schemas-microsoft-com:asm.v1" );
            var xmlDocument = new XmlDocument( nameTable );
            xmlDocument.Load( serverConfigurationFilename );

            foreach( XmlElement dependentAssembly in xmlDocument.SelectNodes(
                         "/configuration/runtime/a:assemblyBinding/a:dependentAssembly", namespaceManager ) )
            {
                var assemblyIdentity = dependentAssembly.SelectSingleNode( "a:assemblyIdentity", namespaceManager );
                var bindingRedirect = dependentAssembly.SelectSingleNode( "a:bindingRedirect", namespaceManager );

                // The key uses only name and token, matching AssemblyNameEqualityComparer, so it
                // merges with project redirects for the same assembly.
                var key = new AssemblyName(
                    $"{assemblyIdentity.Attributes["name"].Value}, PublicKeyToken={assemblyIdentity.Attributes["publicKeyToken"].Value}" );

                var newVersion = Version.Parse( bindingRedirect.Attributes["newVersion"].Value );
                serverBindings.Add( new KeyValuePair<AssemblyName, Version>( key, newVersion ) );
            }

            foreach( var domainConfig in domainConfigs.Values )
            {
                foreach( var serverBinding in serverBindings )
                {
                    // Goes through AddBindingRedirect, so the higher of the server and project
                    // versions wins.
                    domainConfig.AddBindingRedirect( serverBinding.Key, serverBinding.Value );
                }

                this.WriteDomainBindingRedirects( domainConfig );
                this.WriteDomainSearchPaths( domainConfig );
            }
        }

        /// <summary>
        /// Returns null when the project has no PostSharp.targets import or its build fails, and
        /// the caller then ignores it. Otherwise it builds all three targets in one call with the
        /// entry's configuration and platform.
        /// </summary>
        private ProjectConfig ProcessProject( string projectFile, string configuration, string platform )
        {
            this.Log.LogMessage(
                MessageImportance.Low, "Opening project '{0}', Configuration='{1}', Platform='{2}'.",
                projectFile, configuration, platform );

            ProjectConfig domainConfig = null;

            Hashtable globalProperties = new()
            {
                { "PostSharpSolutionBuildId", "" },
                { "Configuration", configuration },
                { "Platform", platform }
            };

            var outputs = new Hashtable();

            // Check that the project has PostSharp.targets, otherwise skip it.
            if( !XDocument.Load( projectFile ).Root.Descendants( XName.Get( "Import", "http://schemas.microsoft.com/developer/msbuild/2003" ) )
                    .Any( e => ( (string) e.Attribute( "Project" ) )?.EndsWith( "PostSharp.targets", StringComparison.OrdinalIgnoreCase ) ?? false ) )
            {
                this.Log.LogMessage( MessageImportance.Low, "Skipping project '{0}'. PostSharp import was not found.", projectFile );
                return null;
            }

            this.Log.LogMessage( MessageImportance.Low, "Processing project '{0}', Configuration='{1}', Platform='{2}'.", projectFile, configuration, platform );

            if( this.BuildEngine.BuildProjectFile(
                    projectFile,
                    new[] { GetTargetFrameworkMonikerTarget, GetBindingRedirectsTarget, GetSearchPathTarget },
                    globalProperties,
                    outputs ) )
            {
                domainConfig = new ProjectConfig();

                domainConfig.TargetFrameworkMoniker =
                    ( (ITaskItem[]) outputs[GetTargetFrameworkMonikerTarget] )[0].ItemSpec;

                if( outputs[GetBindingRedirectsTarget] is ITaskItem[] bindingRedirects )
                {
                    foreach( var bindingRedirect in bindingRedirects )
                    {
                        // The item spec is parsed as an assembly name, and its MaxVersion metadata
                        // is the version it redirects to.
                        var originalName = new AssemblyName( bindingRedirect.ItemSpec );
                        var newVersion = new Version( bindingRedirect.GetMetadata( "MaxVersion" ) );
                        domainConfig.AddBindingRedirect( originalName, newVersion );
                    }
                }

                if( outputs[GetSearchPathTarget] is ITaskItem[] searchPaths )
                {
                    domainConfig.SearchPaths.UnionWith( searchPaths.Select( item => item.GetMetadata( "FullPath" ) ) );
                }
            }

            return domainConfig;
        }

        /// <summary>
        /// A framework ".NETFramework,Version=v4.7.2" maps to ".NETFramework,Version=v4.7.2.config"
        /// in the cache directory.
        /// </summary>
        private string GetBindingRedirectsFilename( string targetFramework )
        {
            return Path.Combine( this.buildConfigDirectory, targetFramework + ".config" );
        }

        private string GetSearchPathsFilename(string targetFramework)
        {
            return Path.Combine( this.buildConfigDirectory, targetFramework + ".path.cfg" );
        }

        /// <summary>
        /// Writes configuration/runtime/assemblyBinding with one dependentAssembly per entry, the
        /// same layout that is read from the server config. FileMode.Create overwrites any earlier
        /// file.
        /// </summary>
        private void WriteDomainBindingRedirects( ProjectConfig domainConfig )
        {
            var settings = new XmlWriterSettings { Indent = true };

            using var stream = File.Open(
                GetBindingRedirectsFilename( domainConfig.TargetFrameworkMoniker ),
                FileMode.Create, FileAccess.Write );
            using var writer = XmlWriter.Create( stream, settings );
            writer.WriteStartDocument();
            writer.WriteStartElement( "configuration" );
            writer.WriteStartElement( "runtime" );

            writer.WriteStartElement( "assemblyBinding", "urn:schemas-microsoft-com:asm.v1" );

            foreach( var binding in domainConfig.BindingRedirects )
            {
                writer.WriteStartElement( "dependentAssembly" );
                writer.WriteStartElement( "assemblyIdentity" );
                writer.WriteAttributeString( "name", binding.Key.Name );
                writer.WriteAttributeString( "publicKeyToken", FormatHex( binding.Key.GetPublicKeyToken() ) );
                writer.WriteEndElement();
                writer.WriteStartElement( "bindingRedirect" );
                writer.WriteAttributeString( "oldVersion", $"0.0.0.0-{binding.Value}" );
                writer.WriteAttributeString( "newVersion", binding.Value.ToString() );
                writer.WriteEndElement();
                writer.WriteEndElement();
            }


            writer.WriteEndElement();


            writer.WriteEndElement();

            writer.WriteEndDocument();
        }

        /// <summary>
        /// Each path is followed by ';' in the set's enumeration order; Execute splits the text
        /// back and drops the empty tail.
        /// </summary>
        private void WriteDomainSearchPaths(ProjectConfig domainConfig)
        {
            using var sw = File.CreateText(
                GetSearchPathsFilename( domainConfig.TargetFrameworkMoniker ) );

            foreach( var searchPath in domainConfig.SearchPaths )
            {
                sw.Write( searchPath );
                sw.Write( ";" );
            }
        }

        /// <summary>
        /// Formats only the first 8 bytes as 16 lowercase hex digits, whatever the array length; an
        /// 8-byte public key token is written whole.
        /// </summary>
        private static string FormatHex( byte[] hash )
        {
            var builder = new StringBuilder( hash.Length * 2 );
            for (var i = 0; i < 8; i++)
            {
                var b = hash[i];
               builder.AppendFormat( "{0:x2}", (int) b );
            }

            return builder.ToString();
        }

        /// <summary>
        /// No identifier parts are passed, so the lock name depends only on the directory and
        /// serializes every process using the same solution cache. The base helper turns
        /// TimeSpan.MaxValue into five minutes, and Cancel does not affect this wait.
        /// </summary>
        public static IDisposable AcquireExclusiveAccess(string buildConfigDirectory)
        {
            return new InnerLockHelper( buildConfigDirectory ).AcquireExclusiveAccess(
                CancellationToken.None,
                TimeSpan.MaxValue);
        }

        /// <summary>
        /// Throws when the named mutex cannot be created, instead of letting the base class return
        /// null.
        /// </summary>
        private class InnerLockHelper : GlobalDirectoryLockHelper
        {
            public InnerLockHelper( string directory ) : base( directory )
            { }

            protected override void ReportMutexException( string mutexName, Exception ex )
            {
                throw new Exception( $"Exception for mutex {mutexName}: {ex.Message}", ex );
            }
        }

    }
}
