#region using

#endregion

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Options passed to the <see cref="IModuleLoaderBackEnd.Assemble"/> method.
    /// </summary>
    public sealed class AssembleOptions
    {
        private DebugOption debugOptions;
        private string sourceFile;
        private string targetFile;
        private string unmanagedResourceFile;
        private bool signAssembly;
        private string privateKeyLocation;

        /// <summary>
        /// Initializes a new <see cref="AssembleOptions"/> instance.
        /// </summary>
        /// <param name="sourceFile">Source file (complete path).</param>
        /// <param name="targetFile">Target file (complete path).</param>
        public AssembleOptions( string sourceFile, string targetFile )
        {
            this.sourceFile = sourceFile;
            this.targetFile = targetFile;
        }

        /// <summary>
        /// Gets or sets a value of type <see cref="DebugOption"/> that indicates
        /// the debugging information to be generated.
        /// </summary>
        public DebugOption DebugOptions
        {
            get { return this.debugOptions; }
            set { this.debugOptions = value; }
        }

        /// <summary>
        /// Gets or sets the unmanaged resource file to be embedded into the
        /// target assembly.
        /// </summary>
        public string UnmanagedResourceFile
        {
            get { return this.unmanagedResourceFile; }
            set { this.unmanagedResourceFile = value; }
        }

        /// <summary>
        /// Gets or sets the location of the source file.
        /// </summary>
        public string SourceFile
        {
            get { return this.sourceFile; }
            set { this.sourceFile = value; }
        }

        /// <summary>
        /// Gets or sets the location of the target file.
        /// </summary>
        public string TargetFile
        {
            get { return this.targetFile; }
            set { this.targetFile = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the generated file should be sign with a strong name.
        /// </summary>
        public bool SignAssembly
        {
            get { return this.signAssembly; }
            set { this.signAssembly = value; }
        }

        /// <summary>
        /// Gets the location of the file containing the 
        /// private key to use when signing the assembly.
        /// </summary>
        public string PrivateKeyLocation
        {
            get { return this.privateKeyLocation; }
            set { this.privateKeyLocation = value; }
        }
    }

}
