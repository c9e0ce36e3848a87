#region Usings

using System;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;

#endregion

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Custom attribute that requires the weaver task instrumenting tasks to be executed.
    /// </summary>
    [RequirePostSharp("PostSharp.Patterns.Diagnostics.Weaver", TaskInstrumentationPolicy.TaskName)]
    public sealed class TaskInstrumentationPolicy : Attribute
    {
        internal const string TaskName = "TaskInstrumentation";
    }
}
