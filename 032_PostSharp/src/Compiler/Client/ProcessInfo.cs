/*
 * Pairs a process id with its image path. The process name is derived as the lowercased file name
 * without extension, or null when no path is set.
 */
using System;
using System.IO;

namespace PostSharp.Compiler.Client
{
    sealed class ProcessInfo
    {
        public int ProcessId { get;  private set; }

        public string ImagePath { get; private set; }

        /// <summary>
        /// For example, C:\Tools\App.EXE gives "app".
        /// </summary>
        public string ProcessName
        {
            get
            {
                if (this.ImagePath != null)
                {
                    return Path.GetFileNameWithoutExtension( this.ImagePath ).ToLowerInvariant();
                }
                else
                {
                    return null;
                }
            }
        }

        public ProcessInfo(int processId, string imageFileName)
        {
            this.ProcessId = processId;
            this.ImagePath = imageFileName;
        }
    }
}
