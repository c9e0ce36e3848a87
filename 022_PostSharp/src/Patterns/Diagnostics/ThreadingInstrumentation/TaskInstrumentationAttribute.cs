/*
 * Associates tasks with where they came from. A TaskInfo records one of three things: a set of
 * tasks combined by WhenAny or WhenAll, a correlated context object, or a method with its caller
 * information. TaskInfoRegistry keeps at most one such record per task. Records are built only
 * through the static factories, and each factory fills just the properties for its kind, leaving
 * the rest unset. The registry holds records in a ConditionalWeakTable, so an entry does not keep
 * its task alive and goes away once the task is collected.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Advices;
using PostSharp.Serialization;
using PostSharp.Extensibility;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Aspects.Configuration;
using System.Threading.Tasks;
using PostSharp.Collections;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Settings;
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Diagnostics.Transactions;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics.ThreadingInstrumentation
{
    [ExplicitCrossPackageInternal]
    internal sealed class MethodReturningTaskPointcut : PostSharp.Aspects.Advices.Pointcut
    {
        
    }

    /// <summary>
    /// Represents a set of one or more tasks.
    /// </summary>
    /// <remarks>
    /// Currently, a <see cref="TaskInfo"/> may represent with a single task a
    /// '<see cref="TaskInfoKind.WhenAny"/>', '<see cref="TaskInfoKind.WhenAll"/>', '<see cref="TaskInfoKind.CorrelatedContext"/>'
    /// or '<see cref="TaskInfoKind.Method"/>'.
    /// </remarks>
    public sealed class TaskInfo 
    {
        /// <summary>
        /// Gets the kind of relationship defining a <see cref="TaskInfo"/>.
        /// </summary>
        public TaskInfoKind Kind { get; }

        /// <summary>
        /// Gets the set of <see cref="Task"/>.
        /// </summary>
        public System.Collections.Generic.IList<Task> Tasks { get; }

        public object Context { get; }

        public MethodInfo Method { get; }

        public CallerInfo CallerInfo { get; }

        /// <summary>
        /// Used only by ForWhenAny and ForWhenAll, so Context, Method and CallerInfo stay unset on
        /// these instances.
        /// </summary>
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

        private TaskInfo(MethodInfo method, ref CallerInfo callerInfo )
        {
            this.Kind = TaskInfoKind.Method;
            this.Method = method;
            this.CallerInfo = callerInfo;
        }

        internal static TaskInfo ForWhenAny(IList<Task> tasks)
        {
            return new TaskInfo(TaskInfoKind.WhenAny, tasks);
        }

        internal static TaskInfo ForWhenAll(IList<Task> tasks)
        {
            return new TaskInfo(TaskInfoKind.WhenAll, tasks);
        }

        internal static TaskInfo ForCorrelatedContext(object context )
        {
            return new TaskInfo(context);
        }

        internal static TaskInfo ForMethod( MethodInfo method, CallerInfo callerInfo)
        {
            return new TaskInfo(method, ref callerInfo);
        }
    }

    /// <summary>
    /// Provides methods to register relationships between <see cref="Task"/> and <see cref="TaskInfo"/>.
    /// </summary>
    public static class TaskInfoRegistry
    {
        private static readonly ConditionalWeakTable<Task, TaskInfo> tasks = new ConditionalWeakTable<Task, TaskInfo>();

        public static void RegisterMethod( Task task, MethodInfo method, CallerInfo callerInfo )
        {
            // GetValue runs the factory only when the task has no entry yet. A second registration
            // for the same task therefore keeps the first TaskInfo, and the later method and
            // caller are ignored.
            tasks.GetValue(task, key => TaskInfo.ForMethod(method, callerInfo));
        }

        public static TaskInfo GetTaskInfo(Task task)
        {
            TaskInfo taskInfo;

            if (tasks.TryGetValue(task, out taskInfo))
            {
                return taskInfo;
            }

            // An unregistered task yields null rather than an exception, so callers must check the
            // result.
            return null;
        }

        internal static void RegisterTaskInfo( Task task, TaskInfo taskInfo )
        {
            // Unlike RegisterMethod, Add throws ArgumentException when the task already has an
            // entry. It therefore fails for a task already registered by either method.
            tasks.Add(task, taskInfo);
        }
    }
}
