using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    /// <summary>
    /// Root of a configuration document (the application's, a plug-in's or a project's, elements of the configuration
    /// namespace): properties, search path, plug-ins used, task types, the tasks of a project, platforms, services and
    /// licences.
    /// </summary>
    [Serializable]
    public abstract class BaseConfiguration : ConfigurationElement
    {
        [XmlElement( "Property" )]
        public PropertyConfigurationCollection Properties { get; set; } = new PropertyConfigurationCollection();

        /// <summary>
        /// Gets or sets the items (<c>&lt;Item Name="…" Value="…" …/&gt;</c>, their other attributes as metadata) that the
        /// build client passes: references, framework references.
        /// </summary>
        [XmlElement( "Item" )]
        public ItemConfigurationCollection Items { get; set; } = new ItemConfigurationCollection();

        [XmlElement( "SearchPath" )]
        public SearchPathConfigurationCollection SearchPath { get; set; } = new SearchPathConfigurationCollection();

        [XmlElement( "Using" )]
        public UsingConfigurationCollection Using { get; set; } = new UsingConfigurationCollection();

        [XmlElement( "TaskType" )]
        public TaskTypeConfigurationCollection TaskTypes { get; set; } = new TaskTypeConfigurationCollection();

        /// <summary>
        /// Gets or sets the element <c>Tasks</c>: each child element adds a task of the task type its local name gives;
        /// its attributes set the task's properties.
        /// </summary>
        [XmlAnyElement( "Tasks", Namespace = XmlConfigurationManager.ConfigurationNamespace )]
        public XmlElement TasksElement { get; set; }

        /// <summary>
        /// Gets the task elements of <see cref="TasksElement"/>.
        /// </summary>
        [XmlIgnore]
        public XmlElementCollection Tasks
        {
            get
            {
                XmlElementCollection tasks = new XmlElementCollection();
                foreach ( XmlElement element in this.TasksElement?.ChildNodes.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>() )
                    tasks.Add( element );

                return tasks;
            }
        }

        [XmlElement( "Platform" )]
        public PlatformConfigurationCollection Platforms { get; set; } = new PlatformConfigurationCollection();

        [XmlElement( "Service" )]
        public ServiceConfigurationCollection Services { get; set; } = new ServiceConfigurationCollection();

        [XmlElement( "License" )]
        public LicenseConfigurationCollection Licenses { get; set; } = new LicenseConfigurationCollection();

        /// <summary>
        /// Gets the factories of the tasks that a configuration built in code adds, by task type (the default project's
        /// <c>AutoDetect</c>, <c>Compile</c>, <c>WriteWeavingSymbols</c>).
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, CreateTaskDelegate> TaskFactories { get; set; } = new Dictionary<string, CreateTaskDelegate>( StringComparer.OrdinalIgnoreCase );

        /// <summary>
        /// Gets the file the configuration was read from (for a configuration built in code, the file of its assembly).
        /// </summary>
        [XmlIgnore]
        public string FileName { get; private set; }

        /// <summary>
        /// Sets the file name and binds the children to their parent.
        /// </summary>
        internal void Initialize( string fileName )
        {
            this.FileName = fileName;
            this.BindToParent( this.Properties );
            this.BindToParent( this.Items );
            this.BindToParent( this.SearchPath );
            this.BindToParent( this.Using );
            this.BindToParent( this.TaskTypes );
            this.BindToParent( this.Platforms );
            this.BindToParent( this.Services );
            this.BindToParent( this.Licenses );

            foreach ( TaskTypeConfiguration taskType in this.TaskTypes )
                taskType.BindToParent( taskType.Dependencies );
        }

        public override bool Validate()
        {
            bool valid = true;

            foreach ( ConfigurationElement element in ( (IEnumerable<ConfigurationElement>) this.Properties ).Concat( this.SearchPath ).Concat( this.Using )
                                                                                                             .Concat( this.TaskTypes ) )
                valid &= element.Validate();

            return valid;
        }
    }
}
