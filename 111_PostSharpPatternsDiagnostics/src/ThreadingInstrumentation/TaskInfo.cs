using PostSharp.Patterns.Diagnostics.Contexts;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PostSharp.Patterns.Diagnostics.ThreadingInstrumentation
{
    /// <summary>
    /// Represents additional information that can be attached to a <see cref="Task"/>.
    /// </summary>
    public sealed class TaskInfo
    {
        private TaskInfo(TaskInfoKind kind, IList<Task> tasks)
        {
            this.Kind = kind;
            this.Tasks = tasks;
        }

        private TaskInfo( object context )
        {
            this.Kind = TaskInfoKind.CorrelatedContext;
            this.Context = context;
        }

        private TaskInfo(MethodInfo method, ref CallerInfo callerInfo)
        {
            this.Kind = TaskInfoKind.Method;
            this.Method = method;
            this.CallerInfo = callerInfo;
        }

        internal static TaskInfo ForWhenAny( IList<Task> tasks ) => new TaskInfo( TaskInfoKind.WhenAny, tasks );

        internal static TaskInfo ForWhenAll( IList<Task> tasks ) => new TaskInfo( TaskInfoKind.WhenAll, tasks );

        internal static TaskInfo ForCorrelatedContext( object context ) => new TaskInfo( context );

        internal static TaskInfo ForMethod( MethodInfo method, CallerInfo callerInfo ) => new TaskInfo( method, ref callerInfo );

        /// <summary>
        /// Gets the kind of this instance.
        /// </summary>
        public TaskInfoKind Kind { get; }

        /// <summary>
        /// Contains the tasks created by a <c>WhenAll</c> or <c>WhenAny</c> method.
        /// </summary>
        public IList<Task> Tasks { get; }

        /// <summary>
        /// Contains a context that is different from the parent context of the task owner.
        /// </summary>
        public object Context { get; }

        /// <summary>
        /// Holds information about a method that created the current task.
        /// </summary>
        public MethodInfo Method { get; }

        /// <summary>
        /// Holds information about the caller that created the current task.
        /// </summary>
        public CallerInfo CallerInfo { get; }
    }

    /// <summary>
    /// Allows to associate <see cref="TaskInfo"/> objects to (unmodifiable) tasks.
    /// </summary>
    public static class TaskInfoRegistry
    {
        private static readonly ConditionalWeakTable<Task, TaskInfo> tasks = new ConditionalWeakTable<Task, TaskInfo>();

        /// <summary>
        /// Registers method information for a given task. This method typically does not need to be called
        /// explicitly.
        /// </summary>
        /// <param name="task">A task.</param>
        /// <param name="method">Information about the method that returns the task.</param>
        /// <param name="callerInfo">Information about the caller that called the method.</param>
        public static void RegisterMethod( Task task, MethodInfo method, CallerInfo callerInfo) =>
            tasks.GetValue( task, key => TaskInfo.ForMethod( method, callerInfo ) );

        /// <summary>
        /// Gets the <see cref="TaskInfo"/> associated with a given <see cref="Task"/>, if any,
        /// or returns <c>null</c>.
        /// </summary>
        /// <param name="task">A task.</param>
        /// <returns>An instance of <see cref="TaskInfo"/> that wraps the <see cref="Task"/> or <c>null</c>.</returns>
        public static TaskInfo GetTaskInfo( Task task )
        {
            tasks.TryGetValue( task, out var taskInfo );
            return taskInfo;
        }

        internal static void RegisterTaskInfo( Task task, TaskInfo taskInfo )
        {
            tasks.Add( task, taskInfo );
        }
    }
}
