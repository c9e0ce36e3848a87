/*
 * Root configuration object for a plug-in file, deserialized from a PlugIn element in the
 * configuration namespace.
 */
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    /// <summary>
    /// Configuration associated with a plug-in.
    /// </summary>
    [Serializable]
    [XmlRoot("PlugIn", Namespace=XmlConfigurationManager.ConfigurationNamespace)]

    public sealed class PlugInConfiguration : BaseConfiguration
    {
        public PlugInConfiguration()
        {
        }
    }
}
