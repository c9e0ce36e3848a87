namespace PostSharp.VisualStudio.View.PropertyPages
{ 
    /// <summary>
    /// Setting status of a project property.
    /// </summary>
    internal enum ProjectPropertyStatus 
    {
        /// <summary>
        /// The project does not contain any setting and the default values is displayed.
        /// </summary>
        Default,

        /// <summary>
        /// The project contains the setting and its value is displayed.
        /// </summary>
        Set,

        /// <summary>
        /// The same setting is set to different values in different project configurations.
        /// </summary>
        Indeterminate
    }
}
