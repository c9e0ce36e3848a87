using System;
using System.IO;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// Information about a process.
    /// </summary>
    internal sealed class ProcessInfo
    {
        /// <summary>
        /// Gets the process identifier.
        /// </summary>
        public int ProcessId { get; private set; }

        /// <summary>
        /// Gets the path of the main module assembly.
        /// </summary>
        public string ImagePath { get; private set; }

        /// <summary>
        /// Gets the lowercase name of the process, i.e. the main module assembly
        /// without its extension.
        /// </summary>
        public string ProcessName
        {
            // "C:\Tools\MSBuild.exe" gives "msbuild". Null when ImagePath is null.
            get { return this.ImagePath != null ? Path.GetFileNameWithoutExtension(this.ImagePath).ToLowerInvariant() : null; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessInfo"/> class.
        /// </summary>
        /// <param name="processId">The process identifier.</param>
        /// <param name="imageFileName">Executable assembly path.</param>
        public ProcessInfo(int processId, string imageFileName)
        {
            this.ProcessId = processId;
            // The path is stored as given, and it may be null.
            this.ImagePath = imageFileName;
        }
    }
}
