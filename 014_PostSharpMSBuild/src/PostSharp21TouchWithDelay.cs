/*
 * Sets the last-write time of every listed file to the reference file's last-write time plus Delay
 * milliseconds, creating an empty file first where one is missing. Always returns true.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
    public sealed class PostSharp21TouchWithDelay : Task
    {
        private long delay = 1000L;
        private ITaskItem[] files;
        private ITaskItem referenceFile;

        [Required]
        public ITaskItem[] Files
        {
            get { return this.files; }
            set { this.files = value; }
        }

        public long Delay
        {
            get { return this.delay; }
            set { this.delay = value; }
        }

        [Required]
        public ITaskItem ReferenceFile
        {
            get { return this.referenceFile; }
            set { this.referenceFile = value; }
        }

        public override bool Execute()
        {
            // Computed once before the loop, so all files get the same timestamp. With the default
            // Delay of 1000, a reference written at 10:00:00 gives 10:00:01.
            DateTime referenceWriteTime = File.GetLastWriteTime(this.referenceFile.ItemSpec).AddMilliseconds(
                this.delay);

            foreach (ITaskItem file in this.files)
            {
                this.Log.LogMessage("Touching {0}.", file.ItemSpec);
                if (!File.Exists(file.ItemSpec))
                {
                    // OpenWrite creates the missing file with zero length, so SetLastWriteTime has
                    // a file to act on.
                    using (FileStream stream = File.OpenWrite(file.ItemSpec))
                    {
                        stream.Flush();
                    }
                }
                File.SetLastWriteTime(file.ItemSpec, referenceWriteTime);
            }

            return true;
        }
    }
}
