using System;
using System.IO;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// Describes a process, in an immutable class.
    /// </summary>
    internal sealed class ProcessInfo
    {
        /// <summary>
        /// Gets the process identifier.
        /// </summary>
        /// <value>
        /// The process identifier.
        /// </value>
        public int ProcessId { get; private set; }

        /// <summary>
        /// Gets the image path of the current process, or null if we cannot determine it.
        /// </summary>
        public string ImagePath { get; private set; }

        /// <summary>
        /// Gets the name of the current process, or <c>null</c> if we cannot determine it.
        /// </summary>
        public string ProcessName
        {
            get
            {
                // Lower-cased file name without extension, e.g. C:\Tools\MSBuild.exe gives
                // "msbuild". Null when the image path is unknown.
                return this.ImagePath != null 
                    ? Path.GetFileNameWithoutExtension( this.ImagePath ).ToLowerInvariant() 
                    : null;
            }
        }

        /// <summary>
        /// imageFileName may be null when the path cannot be determined; ProcessName then returns
        /// null too.
        /// </summary>
        public ProcessInfo( int processId, string imageFileName )
        {
            this.ProcessId = processId;
            this.ImagePath = imageFileName;
        }
    }
}
