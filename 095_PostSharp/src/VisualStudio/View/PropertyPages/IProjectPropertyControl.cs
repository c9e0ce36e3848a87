using System;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    /// <summary>
    /// User interface support for an individual property.
    /// </summary>
    internal interface IProjectPropertyControl
    {
        /// <summary>
        /// Gets the underlying project property.
        /// </summary>
        ProjectProperty ProjectProperty { get; }

        /// <summary>
        /// Sets the UI value.
        /// </summary>
        void SetValue( ProjectPropertyValue value, bool hasMultipleConfiguration );

        /// <summary>
        /// Gets the current UI value, that need to be persisted.
        /// </summary>
        ProjectPropertyValue GetValue();

        /// <summary>
        /// Raised when the value has changed inside the UI.
        /// </summary>
        event EventHandler ValueChanged;
    }
}
