/*
 * UI control bound to a ProjectProperty: given an initial value and a multiple-configuration flag,
 * it raises ValueChanged and returns its current value.
 */
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Model.ProjectSystem;
using System;

namespace PostSharp.VisualStudio.View.PropertyPages;

interface IProjectPropertyControl
{
    ProjectProperty ProjectProperty { get; }
    event EventHandler ValueChanged;
    void SetInitialValue(ProjectPropertyValue value, bool hasMultipleConfiguration);
    ProjectPropertyValue GetValue();
}
