#region Usings

using System.Threading.Tasks;
using System.Reflection;
using System.Runtime.CompilerServices;

#endregion

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// An helper class for weaving task instrumentation into the methods.
    /// </summary>
    public static class TaskInstrumentationHelper
    {
        private static readonly ConditionalWeakTable<Task, MethodInfo> tasks = new ConditionalWeakTable<Task, MethodInfo>();

        /// <summary>
        /// Marks a given task executing a given method.
        /// </summary>
        /// <param name="task">The task that is currently being executed.</param>
        /// <param name="method">The method that started the task.</param>
        public static void TrackTask(Task task, MethodInfo method)
        {
            tasks.GetValue(task, key => method);
        }

        /// <summary>
        /// Returns the method that started a given task.
        /// </summary>
        /// <param name="task">A task of which the starting method needs to be returned.</param>
        /// <returns>The method that has started a given task (in a <see cref="MethodInfo"/> representation).
        /// The return value can be null of the task is not tracked with <see cref="TrackTask"/>.
        /// </returns>
        public static MethodInfo GetMethodOfTask(Task task)
        {
            tasks.TryGetValue(task, out MethodInfo result);
            return result;
        }
    }
}
