/*
 * Sets each file's last write time to the reference file's last write time plus Delay
 * milliseconds, creating empty files for paths that do not exist. One timestamp is computed before
 * the loop and applied to every file, e.g. a reference written at 10:00:00.000 with the default
 * delay of 1000 gives 10:00:01.000 for all of them. Existing content is left unchanged.
 */
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
    public sealed class PostSharp30TouchWithDelay : Task
    {
        /// <summary>
        /// Milliseconds added to the reference time; the value may be negative.
        /// </summary>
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
            var defaultDateTime = File.GetLastWriteTime(this.referenceFile.ItemSpec).AddMilliseconds(this.delay);

            foreach (var item in this.files)
            {
                var fileSpec = item.ItemSpec;
                this.Log.LogMessage("Touching {0}.", fileSpec);

                // Create the files if they do not exist.
                if (!File.Exists(fileSpec))
                {
                    // OpenWrite creates a zero-length file that receives the timestamp below.
                    using (var stream = File.OpenWrite(fileSpec))
                    {
                        stream.Flush();
                    }
                }

                // Prepare a date to set.
                File.SetLastWriteTime(fileSpec, defaultDateTime);
            }

            return true;
        }
        
    }
}
