namespace PostSharp.VisualStudio.View.PropertyPages
{
    internal interface IPropertyStorage
    {
        /// <summary>
        /// Fetches the value of the property.
        /// </summary>
        ProjectPropertyValue GetProperty(ProjectProperty property);

        /// <summary>
        /// Sets a property and returns true if the property was effectively changed.
        /// </summary>
        bool SetProperty(ProjectProperty property, string value);

        bool HasMultipleConfigurations { get; }

        EnvDTE.Project Project { get; }       

    }
}
