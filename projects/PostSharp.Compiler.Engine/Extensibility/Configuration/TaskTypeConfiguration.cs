using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    /// <summary>
    /// Creates a task of a task type, its settings evaluated by the project; <c>null</c> when they cannot be.
    /// </summary>
    public delegate Task CreateTaskDelegate( IExpressionEvaluator project );

    /// <summary>
    /// Creates a service that a configuration adds to the project.
    /// </summary>
    public delegate IService CreateServiceDelegate( Project project );

    /// <summary>
    /// Whether a dependency runs before the task that names it (the default) or after.
    /// </summary>
    public enum DependencyPosition
    {
        Before,
        After
    }

    /// <summary>
    /// A task type: its name, its implementation (a factory, or a type of a plug-in assembly given by its
    /// assembly-qualified name), its phase and the task types it depends on.
    /// </summary>
    [Serializable]
    [XmlType( AnonymousType = true )]
    public sealed class TaskTypeConfiguration : ConfigurationElement
    {
        public TaskTypeConfiguration()
        {
        }

        public TaskTypeConfiguration( string name, CreateTaskDelegate createTask )
        {
            this.Name = name;
            this.CreateTaskDelegate = createTask;
        }

        public TaskTypeConfiguration( string name, CreateTaskDelegate createTask, TaskPhase phase ) : this( name, createTask )
        {
            this.Phase = phase.ToString();
        }

        [XmlAttribute( "Name" )]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the assembly-qualified name of the task's class (with a public default constructor).
        /// </summary>
        [XmlAttribute( "Implementation" )]
        public string Implementation { get; set; }

        /// <summary>
        /// Gets or sets the phase (a <see cref="TaskPhase"/> name); none for a task that only serves others.
        /// </summary>
        [XmlAttribute( "Phase" )]
        public string Phase { get; set; }

        /// <summary>
        /// Gets or sets whether a project that depends on a service the task exports includes it by itself.
        /// </summary>
        [XmlAttribute( "AutoInclude" )]
        public bool AutoInclude { get; set; }

        [XmlElement( "Dependency" )]
        public DependencyConfigurationCollection Dependencies { get; set; } = new DependencyConfigurationCollection();

        [XmlIgnore]
        public List<Type> ExportedServices { get; set; } = new List<Type>();

        [XmlIgnore]
        public CreateTaskDelegate CreateTaskDelegate { get; private set; }

        public override bool Validate()
        {
            if ( string.IsNullOrEmpty( this.Name ) || ( this.CreateTaskDelegate == null && string.IsNullOrEmpty( this.Implementation ) ) ||
                 ( this.Phase != null && !Enum.TryParse( this.Phase, true, out TaskPhase _ ) ) )
            {
                ConfigurationMessageSource.Instance.Write( this.Location, SeverityType.Error, "PSH009", this.Name, this.Root?.FileName );
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// A task type that a task type depends on: it joins the project with it (when <see cref="Required"/>), and runs
    /// before it or after it.
    /// </summary>
    [Serializable]
    [XmlType( AnonymousType = true )]
    public sealed class DependencyConfiguration : ConfigurationElement
    {
        public DependencyConfiguration()
        {
        }

        public DependencyConfiguration( string taskType ) : this( taskType, true )
        {
        }

        public DependencyConfiguration( string taskType, bool required )
        {
            this.TaskType = taskType;
            this.Required = required;
        }

        [XmlAttribute( "TaskType" )]
        public string TaskType { get; set; }

        [XmlAttribute( "Required" )]
        public bool Required { get; set; } = true;

        [XmlAttribute( "Position" )]
        public DependencyPosition Position { get; set; }
    }
}
