/*
 * Base type for configuration objects read from XML: each node keeps a link to its parent and to
 * the XML element it came from, so it can find its root and report a source location. After
 * deserialization, the owner attaches XML elements through SetXml, SetChildXml or SetChildrenXml,
 * and links children through BindToParent. Root climbs the parent chain to the nearest
 * BaseConfiguration. Location is built on first read from the XML element, else from the root's
 * file name, else as unknown, and is then cached.
 */
using PostSharp.Extensibility;
using System;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [Serializable]
    public abstract class ConfigurationElement
    {
        #region Fields

        private ConfigurationElement parent;
        private MessageLocation messageLocation;

        #endregion

        /// <summary>
        /// Because the constructor is internal, only types in this assembly can derive from this
        /// class.
        /// </summary>
        internal ConfigurationElement()
        {
        }

        #region Properties

        /// <summary>
        /// Gets the parent configuration element.
        /// </summary>
        [XmlIgnore]
        public ConfigurationElement Parent
        {
            get { return this.parent; }
            protected set { this.parent = value; }
        }

        /// <summary>
        /// Gets the root configuration element.
        /// </summary>
        [XmlIgnore]
        public BaseConfiguration Root
        {
            get
            {
                // A BaseConfiguration reports itself as its root; any other node asks its parent,
                // and gets null if the chain ends without reaching a BaseConfiguration.
                BaseConfiguration root = this as BaseConfiguration;
                if (root != null)
                    return root;

                if (this.parent == null)
                    return null;

                return this.parent.Root;
            }
        }

        /// <summary>
        /// The default accepts every element; derived types override this to add their own checks.
        /// </summary>
        public virtual bool Validate()
        {
            return true;
        }
        
        [XmlIgnore]
        public XElement Xml { get; private set; }

        [XmlIgnore]
        public MessageLocation Location
        {
            get
            {
                // The result is cached on first read, so a later SetXml or BindToParent does not
                // change a location that has already been computed.
                if (this.messageLocation == null)
                {
                    if (this.Xml != null)
                    {
                        this.messageLocation = this.Xml.ToMessageLocation();
                    }
                    else
                    {
                        BaseConfiguration root = this.Root;
                        if (root != null)
                            this.messageLocation = MessageLocation.Explicit(root.FileName);
                        else
                            this.messageLocation = MessageLocation.Unknown;
                    }
                }

                return this.messageLocation;
            }
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Sets a corresponding XML element.
        /// </summary>
        internal virtual void SetXml(XElement element)
        {
            this.Xml = element;
        }

        /// <summary>
        /// Virtual, so derived types can extend binding, for example to their own children.
        /// </summary>
        internal virtual void BindToParent(ConfigurationElement parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Establishes the link between child objects and this instance.
        /// </summary>
        /// <remarks>
        /// This method must be called when the <see cref="BaseConfiguration"/>
        /// is fully populated to ensure that child elements have access to
        /// their parent through the <see cref="Parent"/> property.
        /// </remarks>
        internal void BindToParent<T>(System.Collections.Generic.IEnumerable<T> children)
            where T : ConfigurationElement
        {
            // A null child list is skipped and does not throw.
            if (children != null)
                foreach (T child in children)
                    child.BindToParent(this);
        }

        internal void SetChildXml<T>(XElement parentElement, T configurationElement, string name) where T : ConfigurationElement
        {
            // When no child with this name exists in the configuration namespace, Element returns
            // null, so the child gets no XML and its Location falls back to the root file name.
            configurationElement.SetXml(parentElement.Element(XName.Get(name, XmlConfigurationManager.ConfigurationNamespace)));
        }

        internal void SetChildrenXml<T>(XElement parentElement, System.Collections.Generic.IList<T> configurationElement, string name) where T : ConfigurationElement
        {
            int iElement = 0;
            // Matching is by position: the n-th XML element with this name goes to the n-th list
            // item, so the list must hold at least as many items as there are matching elements,
            // in document order.
            foreach (var childElement in parentElement.Elements(XName.Get(name, XmlConfigurationManager.ConfigurationNamespace)))
            {
                configurationElement[iElement].SetXml( childElement);
                iElement ++;
            }
        }
        #endregion
    }
}
