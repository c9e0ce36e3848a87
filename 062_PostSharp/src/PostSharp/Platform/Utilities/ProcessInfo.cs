/*
 * Pairs an operating-system process id with the path of its executable, and derives a lowercase
 * process name from that path on each read.
 */
using System;
using System.IO;

namespace PostSharp.Platform.Utilities
{
    internal sealed class ProcessInfo
    {

        /// <summary>
        /// OS ProcessID.
        /// </summary>
        public int ProcessId { get; private set; }

        /// <summary>
        /// Path of the process's executable.
        /// </summary>
        public string ImagePath { get; private set; }

        public string ProcessName
        {
            get
            {
                if (ImagePath != null)
                {
                    // Drops directory and extension, then lowercases, so "/opt/tools/Host.EXE"
                    // yields "host".
                    return Path.GetFileNameWithoutExtension(ImagePath).ToLowerInvariant();
                }
                else
                {
                    // A null path gives a null name.
                    return null;
                }
            }
        }

        public ProcessInfo( int processId, string imageFileName )
        {
            this.ProcessId = processId;
            this.ImagePath = imageFileName;
        }

    }
}
