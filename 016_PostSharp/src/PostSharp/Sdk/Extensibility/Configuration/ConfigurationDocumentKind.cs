/*
 * Implicit values run from Application = 0 through ExternalAssemblyBinding = 3.
 */
namespace PostSharp.Sdk.Extensibility.Configuration
{
    internal enum ConfigurationDocumentKind
    {
        Application,
        PlugIn,
        Project,
        ExternalAssemblyBinding
    }
}
