/*
 * Supplies the ProjectConfiguration for a project through a single getter method.
 */
using PostSharp.Platform;
using PostSharp.Sdk.Extensibility.Configuration;
using System.Runtime.Versioning;

namespace PostSharp.Sdk.Extensibility
{
    public interface IProjectConfigurationProvider
    {
        ProjectConfiguration GetProjectConfiguration();
    }
}
