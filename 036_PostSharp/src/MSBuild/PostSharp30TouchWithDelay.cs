/*
 * MSBuild task that sets the last-write time of every listed file to the reference file's
 * last-write time plus Delay milliseconds, first creating any missing file as an empty file. With
 * the default delay of 1000, each touched file ends up dated one second after the reference file.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
    public sealed class PostSharp30TouchWithDelay : Task
    {
        private ITaskItem[] files;
        private long delay = 1000;
        private ITaskItem referenceFile;


        [Required]
        public ITaskItem[] Files
        {
            get { return files; }
            set { this.files = value; }
        }

        public long Delay
        {
            get { return delay; }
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
            DateTime referenceTime = File.GetLastWriteTime( this.referenceFile.ItemSpec );
            // For example, a reference time of 10:00:00.000 plus 1000 gives 10:00:01.000 for every
            // file.
            DateTime timeWithDelay = referenceTime.AddMilliseconds( this.delay );

            foreach (ITaskItem fileItem in this.files)
            {
                string filePath = fileItem.ItemSpec;

                this.Log.LogMessage( "Touching {0}.", filePath );

                if (!File.Exists( filePath ))
                {
                    // Opening for write creates the empty file so that SetLastWriteTime has
                    // something to stamp; an existing file's content is never opened here.
                    using (FileStream stream = File.OpenWrite( filePath ))
                    {
                        stream.Flush();
                    }
                }

                File.SetLastWriteTime( filePath, timeWithDelay );

            }

            return true;
        }
    }
}
