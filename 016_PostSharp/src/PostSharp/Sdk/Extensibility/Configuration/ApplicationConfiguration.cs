#region

using System;
using System.Xml.Serialization;

#endregion

namespace PostSharp.Sdk.Extensibility.Configuration
{
    /// <summary>
    /// Represents the entire PostSharp configuration.
    /// </summary>
    [Serializable]
    [XmlRoot( ElementName = "Configuration", Namespace = "http://schemas.postsharp.org/1.0/configuration" )]
    public sealed class ApplicationConfiguration : BaseConfiguration
    {
        private PhaseConfigurationCollection phases;

        /// <summary>
        /// Gets the collection of loaded <see cref="PhaseConfiguration"/> instances.
        /// </summary>
        [XmlArray( ElementName = "Phases" )]
        [XmlArrayItem( ElementName = "Phase" )]
        public PhaseConfigurationCollection Phases
        {
            get { return this.phases; }
            set { this.phases = value; }
        }
    }
}
