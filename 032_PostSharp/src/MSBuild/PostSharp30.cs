/*
 * Exposes the settings of one compiler client run as MSBuild task parameters, then runs the client
 * and reports its outcome. Almost every property is a pass-through to the single BuildClient,
 * converting between MSBuild's forms (semicolon strings, item arrays) and the client's lists,
 * dictionaries and path arrays. The setters only fill in the client, so MSBuild must assign every
 * parameter before it calls Execute, which hands the client a token from the shared
 * CancellationTokenSource. Cancel trips that same token, and Execute turns the resulting
 * cancellation into a logged error and a false result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Threading;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.Compiler.Client;

namespace PostSharp.MSBuild
{
    public sealed partial class PostSharp30 : BaseTask, ICancelableTask
    {
        /// <summary>
        /// Holds nearly all task state; the getters read values back from here, so they show what
        /// the client stores, not the raw text MSBuild passed in.
        /// </summary>
        readonly BuildClient buildClient;
        /// <summary>
        /// These item arrays are kept so the getters can return the original items, because the
        /// client receives only strings derived from them.
        /// </summary>
        ITaskItem[] hostConfigurationFiles;
        ITaskItem[] projects;
        string msBuildProjectFile;
        ITaskItem[] addIns;

        /// <summary>
        /// Shared by Execute and Cancel; MSBuild can call Cancel while Execute is still running.
        /// </summary>
        readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public PostSharp30()
        {
            this.buildClient = new BuildClient(new LogAdapter(this));
            // Set through the property so the default reaches the client; a PipeTimeout passed by
            // the project replaces it.
            this.PipeTimeout = 600;
        }

        public bool IgnoreError
        {
            get { return this.buildClient.IgnoreError; }
            set { this.buildClient.IgnoreError = value; }
        }

        [Output]
        public int ExitCode
        {
            get { return this.buildClient.ExitCode; }
            set { } // Output task parameter must have an accessible setter.
        }

        public string ExpectedMessages
        {
            get { return RenderList( this.buildClient.ExpectedMessages ); }
            // Empty entries are dropped, so "A;;B" becomes [A, B], and null stays null.
            set { this.buildClient.ExpectedMessages = ParseList( value); }
        }

        public string DisabledMessages
        {
            get { return RenderList( this.buildClient.DisabledMessages); }
            set { this.buildClient.DisabledMessages = ParseList( value); }
        }

        public string EscalatedMessages
        {
            get { return RenderList( this.buildClient.EscalatedMessages); }
            set { this.buildClient.EscalatedMessages = ParseList( value); }
        }

        public bool FailOnUnexpectedMessage
        {
            get { return this.buildClient.FailOnUnexpectedMessage; }
            set { this.buildClient.FailOnUnexpectedMessage = value; }
        }

        [Required]
        public string Input
        {
            get { return this.buildClient.InputAssembly; }
            set { this.buildClient.InputAssembly = value; }
        }

        public string InputReferenceDirectory
        {
            get { return this.buildClient.InputReferenceDirectory; }
            set { this.buildClient.InputReferenceDirectory = value; }
        }

        public ITaskItem[] Projects
        {
            get { return this.projects; }
            set
            {
                this.projects = value;

                if (value == null)
                {
                    this.buildClient.Projects = null;
                }
                else
                {
                    // Projects passes the raw ItemSpec, while AddIns and HostConfigurationFiles
                    // pass the FullPath metadata.
                    this.buildClient.Projects = value.Select(v => v.ItemSpec).ToArray();
                }
            }
        }

        public string Properties
        {
            get { return RenderDictionary(this.buildClient.Properties ); }
            // Setting null stores an empty dictionary rather than null, so the getter then returns
            // an empty string instead of null.
            set { this.buildClient.Properties = ParseNameValuePairs( value, "Properties"); }
        }

        public string TraceCategories
        {
            get { return RenderList( this.buildClient.TraceCategories); }
            set { this.buildClient.TraceCategories = ParseList( value); }
        }

        public bool NoLogo
        {
            get { return this.buildClient.NoLogo; }
            set { this.buildClient.NoLogo = value; }
        }

        public bool AttachDebugger
        {
            get { return this.buildClient.AttachDebugger; }
            set { this.buildClient.AttachDebugger = value; }
        }

        public string Host
        {
            // Only the pipe-server kind survives a round trip; any value that parses to another
            // kind clears UsePipeServer.
            get { return RenderHost(this.buildClient.UsePipeServer ? HostKind.PipeServer : HostKind.Default); }
            // An empty or missing host reads back as null, because HostKind.Default renders as null.
            set { this.buildClient.UsePipeServer = HostKindParser.Parse(value) == HostKind.PipeServer; }
        }

        public int PipeTimeout
        {
            get { return this.buildClient.PipeTimeout; }
            set { this.buildClient.PipeTimeout = value; }
        }

        public int MutexTimeout
        {
            get { return this.buildClient.MutexTimeout; }
            set { this.buildClient.MutexTimeout = value; }
        }

        public string License
        {
            get { return this.buildClient.License; }
            set { this.buildClient.License = value; }
        }

        public ITaskItem[] AddIns
        {
            get { return this.addIns; }
            set
            {
                this.addIns = value;

                if (value == null)
                {
                    this.buildClient.AddIns = null;
                }
                else
                {
                    // FullPath metadata gives absolute paths even when the items were declared
                    // with relative paths.
                    this.buildClient.AddIns = value.Select(v => v.GetMetadata("FullPath")).ToArray();
                }
            }
        }

        public string MSBuildProjectFile
        {
            get { return this.msBuildProjectFile; }
            set
            {
                this.msBuildProjectFile = value;
                if (value != null)
                {
                    // Only the directory is forwarded, e.g. "src/App/App.csproj" gives "src/App".
                    this.buildClient.ProjectDirectory = Path.GetDirectoryName(value);
                }
                else
                {
                    this.buildClient.ProjectDirectory = null;
                }
            }
        }

        public string TargetPlatform
        {
            get { return this.buildClient.ProcessorArchitecture; }
            set { this.buildClient.ProcessorArchitecture = value; }
        }

        public string CompatibilityLevel
        {
            get { return this.buildClient.CompatibilityLevel; }
            set { this.buildClient.CompatibilityLevel = value; }
        }

        public string MetricsFile
        {
            get { return this.buildClient.MetricsFile; }
            set { this.buildClient.MetricsFile = value; }
        }


        public ITaskItem[] HostConfigurationFiles
        {
            get { return this.hostConfigurationFiles; }
            set
            {
                this.hostConfigurationFiles = value;
                if (value == null)
                {
                    this.buildClient.HostConfigurationFiles = null;
                }
                else
                {
                    // As with AddIns, the client receives absolute paths taken from FullPath
                    // metadata.
                    this.buildClient.HostConfigurationFiles = value.Select(v => v.GetMetadata("FullPath")).ToArray();

                }
            }
        }

        public string ToolDirectory
        {
            get { return this.buildClient.ToolsDirectory; }
            set { this.buildClient.ToolsDirectory = value; }
        }

        public bool RequiresVsix
        {
            get { return this.buildClient.RequiresVsix; }
            set { this.buildClient.RequiresVsix = value; }
        }

        public string VsixVersion
        {
            get { return this.buildClient.VsixVersion; }
            set { this.buildClient.VsixVersion = value; }
        }

        public bool AllowRemoteExecution
        {
            get { return this.buildClient.AllowRemoteExecution; }
            set { this.buildClient.AllowRemoteExecution = value; }
        }
        
        public string SolutionBuildId
        {
            get { return this.buildClient.SolutionBuildId; }
            set { this.buildClient.SolutionBuildId = value; }
        }

        public string AppDomainKey
        {
            get { return this.buildClient.AppDomainKey; }
            set { this.buildClient.AppDomainKey = value; }
        }

        public override bool Execute()
        {
            try
            {
                // The client's own boolean is the task result; only cancellation is caught here,
                // and any other exception propagates to MSBuild.
                return this.buildClient.Execute(this.cancellationTokenSource.Token);
            }
            catch ( OperationCanceledException )
            {
                this.Log.LogError( "The task was canceled by the user." );
                return false;
            }
        }

        public void Cancel()
        {
            // This only signals the token; a running build stops wherever the client checks it.
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Used only by ParseNameValuePairs to trim whole pairs; whitespace around '=' is kept, so
        /// "A = 1" yields the key "A " and the value " 1".
        /// </summary>
        static readonly char[] trimmableChars = new[] { ' ', '\t', '\f', '\n', '\r' };

        private static List<string> ParseList(string s)
        {
            if (s == null)
            {
                return null;
            }
            else
            {
                // Entries are not trimmed, so " A ; B" keeps its spaces, and an empty string gives
                // an empty list rather than null.
                return new List<string>(s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        private static string RenderList(List<string> l)
        {
            if (l == null)
            {
                return null;
            }
            else
            {
                return string.Join(";", l);
            }
        }

        Dictionary<string, string> ParseNameValuePairs(string s, string name )
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if ( s != null )
            {
                // Empty entries are kept by this split and dropped later by the length check,
                // which also discards whitespace-only entries.
                string[] pairs = s.Split(new[] { ';' });

                foreach (string pair in pairs)
                {
                    string p = pair.Trim(trimmableChars);

                    if (p.Length > 0)
                    {
                        // The arguments are swapped in the format, and the doubled braces print
                        // literal braces, e.g. "Parsing Properties: {A=1}.".
                        this.Log.LogMessage(MessageImportance.Low, "Parsing {1}: {{{0}}}.", p, name);

                        // The split happens at the first '=' only, so "C=x=y" gives the key "C"
                        // and the value "x=y", and "B" alone gives the key "B" with an empty
                        // value.
                        int e = p.IndexOf('=');
                        string key, value;
                        if (e < 0)
                        {
                            key = p;
                            value = "";
                        }
                        else
                        {
                            key = p.Substring(0, e);
                            value = p.Substring(e + 1);
                        }

                        // Keys compare case-insensitively and later pairs overwrite earlier ones,
                        // so "a=1;A=2" leaves a single entry whose value is "2".
                        result[key] = value;
                    }
                }
            }

            return result;
        }

        private static string RenderDictionary(Dictionary<string, string> dictionary)
        {
            if (dictionary == null)
            {
                return null;
            }
            else
            {
                // Every entry is rendered with '=', so a key that was parsed without a value reads
                // back as "B=".
                return String.Join(";", dictionary.Select(e => string.Format("{0}={1}", e.Key, e.Value)));
            }
        }

        private static string RenderHost(HostKind host)
        {
            // Mapping the default kind to null lets an unset host read back as null.
            if (host == HostKind.Default)
            {
                return null;
            }
            else
            {
                return host.ToString();
            }
        }

    }
}
