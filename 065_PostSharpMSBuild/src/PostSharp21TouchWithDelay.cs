#region

using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

#endregion

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Touches a file by adding a delay to the date passed by a parameter.
    /// </summary>
    /// <remarks>
    /// The reason of this task is that when copying files in .NET, the target file is touched
    /// with a maximal precision; consequently, MSBuild considers that the destination file is
    /// fresher than the source, because of the precision loss happening when copying the file.
    /// </remarks>
    public sealed class PostSharp21TouchWithDelay : Task
    {
        private ITaskItem[] files;
        private ITaskItem referenceFile;

        /// <summary>
        /// Delay is in milliseconds.
        /// </summary>
        private long delay = 1000L;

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
            // Every file gets the same time: the reference file's last write time plus Delay. With
            // the default 1000, a reference written at 10:00:00.250 gives 10:00:01.250. A negative
            // Delay sets the files earlier than the reference.
            DateTime lastWriteTime = File.GetLastWriteTime(this.referenceFile.ItemSpec).AddMilliseconds(this.delay);
            foreach (ITaskItem file in this.files)
            {
                string filePath = file.ItemSpec;
                this.Log.LogMessage("Touching {0}.", filePath);
                // A missing file is created empty so that its time can be set; an existing file's
                // content is never changed.
                if (!File.Exists(filePath))
                {
                    using (FileStream fileStream = File.OpenWrite(filePath))
                    {
                        fileStream.Flush();
                    }
                }
                File.SetLastWriteTime(filePath, lastWriteTime);
            }
            // Always reports success.
            return true;
        }
    }
}
