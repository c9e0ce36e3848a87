using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    // The members that a plug-in's configuration built in code (an IProjectConfigurationProvider) sets.
    public sealed partial class ProjectConfiguration
    {
        /// <summary>
        /// Gets or sets the name under which the configuration of a plug-in is known (the plug-in's alias).
        /// </summary>
        [XmlAttribute]
        public string PlugInAlias { get; set; }

        /// <summary>
        /// Gets or sets the sections (extension elements of a name and XML namespace) that the configuration declares.
        /// </summary>
        [XmlElement( "SectionType" )]
        public SectionTypeConfigurationCollection SectionTypes { get; set; } = new SectionTypeConfigurationCollection();
    }
}
