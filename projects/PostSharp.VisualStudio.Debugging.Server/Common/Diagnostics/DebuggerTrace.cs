using System;

namespace PostSharp.VisualStudio.Debugging.Common.Diagnostics
{
    /// <summary>
    /// The extension's trace. <see cref="Current"/> is <c>null</c> (tracing off) unless the environment variable
    /// <c>POSTSHARP_DEBUGGER_TRACE</c> is set; messages go to <see cref="System.Diagnostics.Trace"/>.
    /// </summary>
    internal class DebuggerTrace
    {
        public static readonly DebuggerTrace Current =
            string.IsNullOrEmpty(Environment.GetEnvironmentVariable("POSTSHARP_DEBUGGER_TRACE")) ? null : new DebuggerTrace();

        public void Info(string text)
        {
            System.Diagnostics.Trace.WriteLine(text, "PostSharp debugger");
        }
    }
}
