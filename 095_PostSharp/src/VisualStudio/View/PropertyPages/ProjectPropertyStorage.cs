namespace PostSharp.VisualStudio.View.PropertyPages
{
    /// <summary>
    /// Identifies a type of storage where a project property is stored.
    /// </summary>
    internal enum ProjectPropertyStorage
    {
        /// <summary>
        /// Project file.
        /// </summary>
        Default = 1,

        /// <summary>
        /// Per-user storage.
        /// </summary>
        PerUser = 2
    }
}
