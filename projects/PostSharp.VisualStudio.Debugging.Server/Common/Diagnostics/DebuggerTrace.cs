using PostSharp.VisualStudio.Debugging.Server;

namespace PostSharp.VisualStudio.Debugging.Common.Diagnostics
{
    /// <summary>
    /// The extension's trace. <see cref="Current"/> is <c>null</c> (tracing off) unless
    /// <see cref="DebuggerTraceSettings.IsEnabled"/> was set before its first use; messages go to
    /// <see cref="System.Diagnostics.Trace"/>.
    /// </summary>
    internal class DebuggerTrace
    {
        public static readonly DebuggerTrace Current;

        static DebuggerTrace()
        {
            if (DebuggerTraceSettings.IsEnabled)
            {
                Current = new DebuggerTrace();
            }
        }

        public void Info(string text)
        {
            System.Diagnostics.Trace.WriteLine(text, "PostSharp debugger");
        }
    }
}
