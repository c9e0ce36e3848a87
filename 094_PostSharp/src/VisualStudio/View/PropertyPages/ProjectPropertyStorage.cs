namespace PostSharp.VisualStudio.View.PropertyPages
{
    internal enum ProjectPropertyStorage
    {
        /// <summary>
        /// The value is stored in the per-user project file.
        /// </summary>
        PerUser = 2,

        /// <summary>
        /// The value is stored in <c>*.csproj</c> or <c>*.fsproj</c> file.
        /// </summary>
        Default = 1,
    }
}
