using System;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Phase of a project in which a task runs; the tasks of a phase run before those of the next one.
    /// </summary>
    public enum TaskPhase
    {
        Analyze,
        Transform,
        CustomTransform,
        Generate
    }

    /// <summary>
    /// A unit of work of a <see cref="Project"/>: a task runs (<see cref="Execute"/>) in its phase; a task that
    /// implements a service interface is also the project's service of that kind (<see cref="Project.GetService{T}"/>).
    /// </summary>
    public abstract class Task : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Gets the project the task belongs to.
        /// </summary>
        public Project Project { get; private set; }

        /// <summary>
        /// Gets the name under which the task was added to its project.
        /// </summary>
        public string TaskName { get; private set; }

        /// <summary>
        /// Gets the phase in which the task runs.
        /// </summary>
        public TaskPhase Phase { get; private set; }

        internal void Attach( Project project, string taskName, TaskPhase phase )
        {
            this.Project = project;
            this.TaskName = taskName;
            this.Phase = phase;
            this.Initialize();
        }

        /// <summary>
        /// Called when the task joins its project, before any task runs.
        /// </summary>
        protected virtual void Initialize()
        {
        }

        /// <summary>
        /// Does the task's work; returns <c>false</c> when it failed (it has then written an error message).
        /// </summary>
        public virtual bool Execute() => true;

        public void Dispose()
        {
            this.Dispose( true );
            GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool disposing )
        {
        }

        public override string ToString() => this.TaskName ?? this.GetType().Name;
    }
}
