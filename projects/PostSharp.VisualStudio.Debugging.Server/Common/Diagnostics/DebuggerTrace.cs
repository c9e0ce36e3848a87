using Microsoft.VisualStudio.Debugger;
using PostSharp.VisualStudio.Debugging.Server;

namespace PostSharp.VisualStudio.Debugging.Common.Diagnostics
{
    /// <summary>
    /// The extension's trace. <see cref="Current"/> is <c>null</c> (tracing off) unless
    /// <see cref="DebuggerTraceSettings.IsEnabled"/> was set before its first use, or the IDE enabled it (<see cref="Enable"/>,
    /// through the trace manager); messages go to <see cref="System.Diagnostics.Trace"/>, prefixed with the component
    /// that handles the current engine call (<see cref="SetContext"/>).
    /// </summary>
    internal class DebuggerTrace
    {
        [System.ThreadStatic]
        private static string contextComponent;

        public static DebuggerTrace Current { get; private set; }

        static DebuggerTrace()
        {
            if (DebuggerTraceSettings.IsEnabled)
            {
                Current = new DebuggerTrace();
            }
        }

        public static void Enable()
        {
            Current ??= new DebuggerTrace();
        }

        public static void Disable()
        {
            Current = null;
        }

        /// <summary>
        /// Sets, for the current thread, the engine call being handled; <c>null</c>s when it ends.
        /// </summary>
        public static void SetContext(DkmRuntimeInstance runtimeInstance, DkmThread thread, string component = null)
        {
            contextComponent = component;
        }

        public void Info(string text)
        {
            System.Diagnostics.Trace.WriteLine(contextComponent == null ? text : contextComponent + ": " + text, "PostSharp debugger");
        }
    }
}
