namespace PostSharp.Frigate.FileFormat.Access
{
    public sealed partial class GrowableMemoryMappedFile
    {
        /// <summary>
        /// Gets the path of the mapped file.
        /// </summary>
        public string Path => this.stream.Name;

        /// <summary>
        /// Forgets the sections whose finalizers have run. Call after <see cref="System.GC.WaitForPendingFinalizers"/>.
        /// </summary>
        public void WaitForPendingCleanup()
        {
            lock ( this.Sync )
            {
                this.CleanSections();
            }
        }
    }
}
