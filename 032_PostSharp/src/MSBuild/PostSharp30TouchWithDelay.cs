/*
 * Sets each listed file's last write time to the reference file's last write time plus Delay
 * milliseconds, creating any missing file as an empty file first.
 */
using System.IO;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

#pragma warning disable CA1416

namespace PostSharp.MSBuild
{
    public sealed class PostSharp30TouchWithDelay : Task
    {
        private long delay = 1000;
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
            // With a reference time of 10:00:00.000 and the default Delay of 1000, every file gets
            // 10:00:01.000; a negative Delay moves it earlier.
            var touchDate = File.GetLastWriteTime( this.referenceFile.ItemSpec ).AddMilliseconds( (double) this.delay );

            foreach( var file in this.files )
            {
                var fileName = file.ItemSpec;

                this.Log.LogMessage( "Touching {0}.", fileName );

                if ( !File.Exists(fileName))
                {
                    // Opening for write creates a zero-length file, so SetLastWriteTime has a
                    // target.
                    using var stream = File.OpenWrite( fileName );
                    stream.Flush();
                }

                File.SetLastWriteTime( fileName, touchDate );
            }

            return true;
        }
    }
}
