using System;
using System.Xml.Serialization;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    /// <summary>
    /// License element in the configuration file. Contains license information.
    /// </summary>
    [Serializable]
    [XmlType( AnonymousType = true )]
    public sealed class LicenseConfiguration : ConfigurationElement
    {
        private string value;

        /// <summary>
        /// Gets or sets the value for the license element in the configuration file.
        /// </summary>
        [XmlAttribute]
        public string Value
        {
            get { return this.value; }
            set { this.value = value; }
        }
    }

    /// <summary>
    /// A list of license configuration elements.
    /// </summary>
    [Serializable]
    [XmlType( AnonymousType = true )]
    public sealed class LicenseConfigurationCollection : MarshalByRefList<LicenseConfiguration>
    {
    }
}
