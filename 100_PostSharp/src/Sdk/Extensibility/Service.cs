using System;

namespace PostSharp.Sdk.Extensibility
{
  /// <summary>
  /// Superclass of all services provided to plug-ins.
  /// </summary>
  /// <seealso cref="Task"/>
  public abstract class Service : Task
  {
    /// <summary>
    /// You should never override this method in service implementation.
    /// </summary>
    /// <exception cref="System.NotSupportedException">
    /// Always.
    /// </exception>
    public sealed override bool Execute()
    {
      throw new System.NotSupportedException();
    }
  }



  /// <summary>
  /// Declares a plug-in's dependency on other plug-ins (i.e. tasks).
  /// <para/>
  /// You can declare the <see cref="TaskDependencyAttribute"/> multiple times.
  /// </summary>
  [AttributeUsage( AttributeTargets.Class, AllowMultiple = true )]
  public sealed class TaskDependencyAttribute : Attribute
  {
    /// <summary>
    /// Initializes a new <see cref="TaskDependencyAttribute"/>.
    /// </summary>
    /// <param name="taskNames">Task names to which this dependency applies.</param>
    public TaskDependencyAttribute(params string[] taskNames)
    {
      this.TaskNames = taskNames;
    }

    /// <summary>
    /// Task names to which this dependency applies.
    /// </summary>
    public string[] TaskNames { get; }

    /// <summary>
    /// Position of this task inside the list of tasks.
    /// </summary>
    public Configuration.DependencyPosition Position { get; set; }

    /// <summary>
    /// Indicates whether this dependency is required.
    /// </summary>
    public bool IsRequired { get; set; }
  }

  /// <summary>
  /// Event argument used as event arguments in the event <see cref="Project.TaskExecutionCompleted"/>.
  /// </summary>
  public sealed class TaskEventArgs : EventArgs
  {
    internal TaskEventArgs( Task task )
    {
      this.Task = task;
    }

    /// <summary>
    /// Task signaling the event.
    /// </summary>
    public Task Task { get; private set; }
  }

}
