using EnvDTE;

namespace PostSharp.VisualStudio.View.PropertyPages
{ 
    /// <summary>
    /// Storage abstraction for <see cref="ProjectPropertiesPage"/> classes.
    /// </summary>
    internal interface IPropertyStorage 
    {
        /// <summary>
        /// Gets a property value.
        /// </summary>
        ProjectPropertyValue GetProperty( ProjectProperty property );

        /// <summary>
        /// Sets a property to value. 
        /// </summary>
        /// <returns><c>false</c> iff there is a problem preventing the user to store a property value.</returns>
        bool SetProperty( ProjectProperty property, string value );

        /// <summary>
        /// Gets a value indicating whether the storage represent multiple configurations.
        /// </summary>
        bool HasMultipleConfigurations { get; }

        Project Project { get; }
    }
}
