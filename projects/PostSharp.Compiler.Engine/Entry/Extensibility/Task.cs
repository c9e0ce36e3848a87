namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// The phases of a project, in the order they run: the input assembly is loaded, analysed, transformed, and the
    /// output is generated.
    /// </summary>
    public enum TaskPhase
    {
        Load,
        Analyze,
        Transform,
        Generate
    }

    /// <summary>
    /// A step of a project (a task type of the configuration), run in its phase.
    /// </summary>
    public abstract class Task
    {
        /// <summary>
        /// Gets the project that runs the task.
        /// </summary>
        public Project Project { get; internal set; }

        public TaskPhase Phase { get; internal set; }

        /// <summary>
        /// Gets or sets whether the task is skipped.
        /// </summary>
        public bool Disabled { get; set; }

        internal void InitializeTask( Project project, TaskPhase phase )
        {
            this.Project = project;
            this.Phase = phase;
            this.Initialize();
        }

        /// <summary>
        /// Prepares the task once its project is set.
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
    }
}
