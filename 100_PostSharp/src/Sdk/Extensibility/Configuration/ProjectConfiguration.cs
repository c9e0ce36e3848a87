/*
 * Root configuration object for a project file, deserialized from a Project element. Initialize
 * first runs the base initialization with the file name and then stores the configuration
 * provider. OverridesDefaultProject is read from an XML attribute, while SkipCustomAttributeScan
 * is internal and is not part of the XML.
 */
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [Serializable]
    [XmlRoot("Project", Namespace=XmlConfigurationManager.ConfigurationNamespace)]

    public sealed partial class ProjectConfiguration : BaseConfiguration
    {
        public ProjectConfiguration()
        {
        }

        internal bool SkipCustomAttributeScan { get; set; }

        [XmlAttribute]
        public bool OverridesDefaultProject { get; set; }

        [XmlIgnore]
        public IProjectConfigurationProvider ConfigurationProvider { get; private set; }

        internal void Initialize(string filename, IProjectConfigurationProvider provider)
        {
            this.Initialize(filename);
            this.ConfigurationProvider = provider;
        }
    }
}
