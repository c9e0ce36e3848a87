/*
 * An MSBuild task that sets the last-write time of every file in Files to the reference file's
 * last-write time plus Delay milliseconds, which defaults to 1000. A file that does not exist is
 * first created empty, so every listed path ends up with the same shifted timestamp.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
    public sealed class PostSharp30TouchWithDelay : Task
    {
        private long delay = 1000;
        
        private ITaskItem[] files;
        private ITaskItem referenceFile;

        [ Required ]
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

        [ Required ]
        public ITaskItem ReferenceFile
        {
            get { return this.referenceFile; }
            set { this.referenceFile = value; }
        }

        public override bool Execute()
        {
            DateTime referenceTime = File.GetLastWriteTime(this.referenceFile.ItemSpec);
            // For example, a reference written at 10:00:00.000 with the default delay gives
            // 10:00:01.000; a negative Delay moves the time earlier.
            DateTime newTime  =  referenceTime.AddMilliseconds(this.delay);
            
            foreach (ITaskItem t in this.files)
            {
                string touchFile = t.ItemSpec;
                this.Log.LogMessage("Touching {0}.", touchFile);

                if ( !File.Exists( touchFile ) )
                {
                    // Open file and close it to create new file or update file time

                    using ( FileStream f = File.OpenWrite( touchFile ) )
                    {
                        f.Flush();
                    }
                }

                // An existing file keeps its content; only its timestamp changes.
                File.SetLastWriteTime( touchFile, newTime );
            }

            return true;
        }
    }
}
