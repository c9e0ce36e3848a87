using System;
using System.Reflection;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// The phases of a project, in the order they run: the input assembly is loaded, analysed, transformed (then
    /// transformed by the custom tasks, the default phase of an exported task), and the output is generated.
    /// </summary>
    public enum TaskPhase
    {
        Load,
        Analyze,
        Transform,
        CustomTransform,
        Generate
    }

    /// <summary>
    /// A step of a project (a task type of the configuration), run in its phase; a task of a type without a phase
    /// only serves the others (the services it exports).
    /// </summary>
    public abstract class Task : IDisposable
    {
        /// <summary>
        /// Gets the project that runs the task.
        /// </summary>
        public Project Project { get; internal set; }

        public TaskPhase Phase { get; internal set; }

        /// <summary>
        /// Gets whether the task runs in a phase (<see cref="Phase"/>).
        /// </summary>
        internal bool HasPhase { get; set; }

        /// <summary>
        /// Gets the name of the task type.
        /// </summary>
        public string TaskTypeName { get; internal set; }

        internal Configuration.TaskTypeConfiguration TaskType { get; set; }

        internal bool Initialized { get; private set; }

        internal bool Executed { get; set; }

        /// <summary>
        /// Gets or sets whether the task is skipped.
        /// </summary>
        public bool Disabled { get; set; }

        internal void InitializeTask( Project project )
        {
            if ( this.Initialized )
                return;

            this.Project = project;
            this.Initialized = true;
            this.ImportServices();
            this.Initialize();
        }

        /// <summary>
        /// Sets the fields marked <see cref="ImportServiceAttribute"/> (of the task's class and its bases) to the
        /// project's service of their type.
        /// </summary>
        private void ImportServices()
        {
            for ( Type type = this.GetType(); type != typeof(Task); type = type.BaseType )
            {
                foreach ( FieldInfo field in type.GetFields( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) )
                {
                    if ( field.IsDefined( typeof(ImportServiceAttribute), false ) )
                    {
                        field.SetValue( this, getServiceMethod.MakeGenericMethod( field.FieldType ).Invoke( this.Project, new object[] { true } ) );
                    }
                }
            }
        }

        private static readonly MethodInfo getServiceMethod = typeof(Project).GetMethod( nameof(Extensibility.Project.GetService) );

        /// <summary>
        /// Prepares the task once its project is set and the module is loaded.
        /// </summary>
        protected virtual void Initialize()
        {
        }

        /// <summary>
        /// Runs the task; <c>false</c> stops the project.
        /// </summary>
        public virtual bool Execute()
        {
            return true;
        }

        /// <summary>
        /// Releases what the task holds; the project disposes its tasks when it is disposed.
        /// </summary>
        public void Dispose()
        {
            this.Dispose( true );
            GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool disposing )
        {
        }
    }
}
