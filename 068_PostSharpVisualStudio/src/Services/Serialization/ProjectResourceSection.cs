using System.Xml;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Serialization
{
    /// <summary>
    /// Represents a section in a <see cref="ProjectSerializationService"/> that can contain many serializable objects.
    /// </summary>
    [Synchronized]
    public partial class ProjectResourceSection<T> : ProjectSection where T : class, ISerializableProjectElement, new()
    {
        /// <summary>
        /// Gets the value of a resource.
        /// </summary>
        /// <param name="name">Name of the resource (usually the fully qualified type name).</param>
        /// <returns>An instance of <typeparamref name="T"/> that was previously
        /// set with <see cref="SetResource(string, T)"/>, or <c>null</c> if no instance has been
        /// previously set.</returns>
        public T GetResource(string name)
        {
            XmlElement xmlElement = this.FindResource(name);
            if (xmlElement == null)
                return null;

            return this.DeserializeResource(xmlElement);
        }

        private XmlElement FindResource(string name)
        {
            // The name is escaped as an XPath literal so quotes or apostrophes in it cannot break
            // the query.
            string escapedName = XPathHelper.EscapeLiteral(name);
            // Only direct children are searched, and only the first element whose Name attribute
            // matches is returned.
            return (XmlElement)this.XmlElement.SelectSingleNode(string.Format("*[@Name={0}]", escapedName));
        }

        /// <summary>
        /// Sets the value of a resource.
        /// </summary>
        /// <param name="resource">Resource.</param>
        public void SetResource(ProjectResource<T> resource)
        {
            // The parent section of the resource is ignored; its name and value are written into
            // this section.
            this.SetResource(resource.Name, resource.Value);
        }

        /// <summary>
        /// Gets all resources.
        /// </summary>
        public ProjectResourceCollection<T> GetResources()
        {
            ProjectResourceCollection<T> resourceCollection = new ProjectResourceCollection<T>();
            foreach (object childXmlElement in this.XmlElement.ChildNodes)
            {
                XmlElement element = childXmlElement as XmlElement;
                if (element != null)
                {
                    // GetAttribute returns an empty string when the attribute is absent, which the
                    // next check skips.
                    string name = element.GetAttribute("Name");
                    // Elements without a usable name are skipped because they cannot be keyed in
                    // the collection.
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        T property = this.DeserializeResource(element);

                        // Entries that deserialize to null are left out, as a resource may not
                        // hold a null value.
                        if (property != null)
                        {
                            // Duplicate names in the XML would make this Add throw, since the
                            // collection is keyed by name.
                            resourceCollection.Add(new ProjectResource<T>(this, name, property));
                        }
                    }
                }
            }

            return resourceCollection;
        }

        /// <summary>
        /// Removes a resource.
        /// </summary>
        /// <param name="name">Name of the resource (usually the fully qualified type name).</param>
        /// <returns>True if the resource was present and has been properly removed.</returns>
        public bool RemoveResource(string name)
        {
            XmlElement xmlElement = this.FindResource(name);
            if (xmlElement != null)
            {
                // Only the first matching element is removed; any later duplicates with the same
                // name remain.
                xmlElement.ParentNode.RemoveChild(xmlElement);
                return true;
            }
            return false;
        }
    }
}
