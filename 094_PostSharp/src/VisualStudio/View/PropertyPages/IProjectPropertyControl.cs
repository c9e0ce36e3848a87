using System;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms.Integration;
using System.ComponentModel.Design;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    #region IProjectPropertyControl
    internal interface IProjectPropertyControl
    {
        /// <summary>
        /// Sets a value.
        /// </summary>
        void SetValue(ProjectPropertyValue value, bool hasMultipleConfiguration);

        /// <summary>
        /// Fetches the value of the property.
        /// </summary>
        ProjectPropertyValue GetValue();


        event EventHandler ValueChanged;

        ProjectProperty ProjectProperty { get; }
    }
    #endregion
}
