using System;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Custom attribute applied to an assembly or a type in order to name a task
    /// of a plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class EnableAwarenessAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new <see cref="EnableAwarenessAttribute"/>.
        /// </summary>
        /// <param name="plugInName">Name of the plug-in.</param>
        /// <param name="name">Name of the task.</param>
        public EnableAwarenessAttribute(string plugInName, string name)
        {
            PlugInName = plugInName;
            TaskName = name;
        }

        /// <summary>
        /// Name of the plug-in.
        /// </summary>
        public string PlugInName { get; private set; }

        /// <summary>
        /// Name of the task.
        /// </summary>
        public string TaskName { get; private set; }
    }
}
