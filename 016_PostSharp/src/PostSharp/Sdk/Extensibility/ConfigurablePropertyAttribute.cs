using System;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Identifies a property that can be configured
    /// in an XML configuration file.
    /// </summary>
    /// <seealso cref="AutoConfigurable"/>
    [AttributeUsage( AttributeTargets.Property )]
    public sealed class ConfigurablePropertyAttribute : Attribute
    {
        private bool required;

        /// <summary>
        /// Initializes a new <see cref="ConfigurablePropertyAttribute"/> instance.
        /// </summary>
        public ConfigurablePropertyAttribute()
        {
        }

        /// <summary>
        /// Initializes a new <see cref="ConfigurablePropertyAttribute"/> instance.
        /// </summary>
        public ConfigurablePropertyAttribute( bool required )
        {
            this.Required = required;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the property
        /// value is required. If the value is missing, a <see cref="e:BadConfigurationException"/>
        /// exception will be thrown.
        /// </summary>
        public bool Required
        {
            get { return this.required; }
            set { this.required = value; }
        }
    }
}
