using System;
using System.IO;
using PostSharp.Extensibility;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// How the compile task writes the metadata: <see cref="Default"/> and <see cref="Size"/> compress the tables and
    /// heaps (narrow columns where the row counts allow), <see cref="None"/> writes every column wide.
    /// </summary>
    public enum CompileOptimizationMode
    {
        Default,
        Size,
        None
    }

    /// <summary>
    /// The last task of a project (phase <see cref="TaskPhase.Generate"/>): writes the project's module to the target
    /// file through the engine's PE writer, signing it when asked.
    /// </summary>
    public sealed class CompileTask : Task
    {
        /// <summary>
        /// Gets or sets the path of the assembly to write.
        /// </summary>
        public string TargetFile { get; set; }

        /// <summary>
        /// Gets or sets the directory of the intermediate files; created when missing.
        /// </summary>
        public string IntermediateDirectory { get; set; }

        public bool CleanIntermediate { get; set; }

        public bool SignAssembly { get; set; }

        public bool DelaySign { get; set; }

        public string PrivateKeyContainer { get; set; }

        public string PrivateKeyLocation { get; set; }

        public CompileOptimizationMode OptimizationMode { get; set; }

        public bool EmitDebuggingInfo { get; set; } = true;

        public bool Deterministic { get; set; }

        public bool DebuggerExtensionsDisabled { get; set; }

        private static bool CreateDirectory( string directory )
        {
            try
            {
                Directory.CreateDirectory( directory );
                return true;
            }
            catch ( Exception e ) when ( e is IOException || e is UnauthorizedAccessException )
            {
                CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Error, "PS0019", "Compile", directory, e.Message );
                return false;
            }
        }

        public override bool Execute()
        {
            if ( string.IsNullOrEmpty( this.TargetFile ) )
            {
                // As the default project's compile task: the output is required, and its absence is reported.
                this.TargetFile = this.Project.Evaluate( "{$Output}", true );
                if ( this.TargetFile == null )
                    return false;
            }

            if ( !CreateDirectory( Path.GetDirectoryName( Path.GetFullPath( this.TargetFile ) ) ) ||
                 ( !string.IsNullOrEmpty( this.IntermediateDirectory ) && !CreateDirectory( this.IntermediateDirectory ) ) )
            {
                return false;
            }

            // The key: the private key of a file or a container when signing; its public part only when delay-signing.
            StrongNameOptions strongNameOptions = StrongNameOptions.None;
            StrongNameKey strongNameKey = null;

            if ( this.SignAssembly )
            {
                if ( !string.IsNullOrEmpty( this.PrivateKeyContainer ) )
                {
                    strongNameKey = StrongNameKey.FromContainer( this.PrivateKeyContainer );
                }
                else if ( !string.IsNullOrEmpty( this.PrivateKeyLocation ) )
                {
                    strongNameKey = StrongNameKey.FromFile( this.PrivateKeyLocation );
                }

                if ( strongNameKey != null )
                {
                    strongNameOptions = this.DelaySign ? StrongNameOptions.DelaySign : StrongNameOptions.Sign;
                }
            }

            // Symbols are written through the writer of the module's symbol reader: a module read without symbols is
            // written without them.
            var options = new PeWriterOptions(
                emitDebuggingInfo: this.EmitDebuggingInfo && this.Project.Module.DebugReader != null,
                disableDebuggingExtensions: this.DebuggerExtensionsDisabled,
                optimizeForSize: this.OptimizationMode != CompileOptimizationMode.None,
                deterministic: this.Deterministic );

            return new BuildInCompilerBackEnd( this ).Compile( options, strongNameOptions, strongNameKey );
        }
    }
}
