using System;
using System.Xml;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    /// <summary>
    /// Reads an element of a configuration document (an element found in a larger file) into the class of its kind.
    /// </summary>
    internal static class ConfigurationHelper
    {
        public static object DeserializeFragment( XmlElement element, ConfigurationDocumentKind kind )
        {
            Type type = kind switch
            {
                ConfigurationDocumentKind.Application => typeof(ApplicationConfiguration),
                ConfigurationDocumentKind.PlugIn => typeof(PlugInConfiguration),
                ConfigurationDocumentKind.Project => typeof(ProjectConfiguration),
                ConfigurationDocumentKind.ExternalAssemblyBinding => typeof(AssemblyBindingExternalConfiguration),
                _ => throw new ArgumentOutOfRangeException( nameof(kind) )
            };

            using ( XmlNodeReader reader = new XmlNodeReader( element ) )
            {
                return new XmlSerializer( type ).Deserialize( reader );
            }
        }
    }
}
