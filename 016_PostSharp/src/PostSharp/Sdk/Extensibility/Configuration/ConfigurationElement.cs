using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    /// <summary>
    /// Base class of all elements of the configuration file.
    /// </summary>
    [Serializable]
    public abstract class ConfigurationElement
    {
        private ConfigurationElement parent;

        internal ConfigurationElement()
        {
        }

        /// <summary>
        /// Gets the parent element.
        /// </summary>
        [XmlIgnore]
        public ConfigurationElement Parent
        {
            get { return this.parent; }
            internal set { this.parent = value; }
        }

        /// <summary>
        /// Gets the root configuration element.
        /// </summary>
        [XmlIgnore]
        public BaseConfiguration Root
        {
            get
            {
                BaseConfiguration root = this as BaseConfiguration;
                if ( root != null )
                {
                    return root;
                }

                if ( this.parent == null )
                {
                    return null;
                }

                return this.parent.Root;
            }
        }

        /// <summary>
        /// Validates the element.
        /// </summary>
        /// <returns><c>true</c> if the element is valid, otherwise <c>false</c>.</returns>
        public virtual bool Validate()
        {
            return true;
        }
    }
}
