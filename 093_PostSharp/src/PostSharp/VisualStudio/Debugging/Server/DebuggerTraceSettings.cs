/*
 * A flag that decides whether DebuggerTrace.Current is created.
 */
namespace PostSharp.VisualStudio.Debugging.Server
{
    internal class DebuggerTraceSettings
    {
        public static bool IsEnabled;
    }
}
