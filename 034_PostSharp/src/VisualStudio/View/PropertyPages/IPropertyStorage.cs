/*
 * Reads and writes project properties and reports whether multiple configurations apply; a
 * versioned factory builds storage from a VS hierarchy, DTE project, build property storage and
 * configs.
 */
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Model.ProjectSystem;
using System;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.View.PropertyPages;

internal interface IPropertyStorage
{
    ValueTask<ProjectPropertyValue> GetPropertyAsync(ProjectProperty property);
    /// <summary>
    /// Writes take a plain string while reads return a ProjectPropertyValue.
    /// </summary>
    ValueTask SetPropertyAsync(ProjectProperty property, string value);
    /// <summary>
    /// Its value fits the hasMultipleConfiguration argument of
    /// IProjectPropertyControl.SetInitialValue.
    /// </summary>
    bool HasMultipleConfigurations { get; }
    PsProjectInfo Project { get; }
}
internal interface IPropertyStorageFactory
{
    int Version { get; }
    PropertyStorage Create(
        IVsHierarchy vsHierarchy,
        EnvDTE.Project project,
        IVsBuildPropertyStorage buildStorage,
        Object[] configs);
}
