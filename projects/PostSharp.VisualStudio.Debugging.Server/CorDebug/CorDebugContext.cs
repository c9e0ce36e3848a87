using PostSharp.VisualStudio.Debugging.Common.Reflection;
using Microsoft.VisualStudio.CorDebugInterop;

namespace PostSharp.VisualStudio.Debugging.Server.CorDebug
{
    /// <summary>
    /// What the CorDebug wrappers of one stop share: the metadata reader, the debugged process and the thread of the stop
    /// where the caller has one (written from its callers, which pass these three; no part holds it).
    /// </summary>
    internal sealed partial class CorDebugContext
    {
        public CorDebugContext( IReflectionProvider reflectionProvider, ICorDebugProcess process, ICorDebugThread thread )
        {
            this.ReflectionProvider = reflectionProvider;
            this.Process = process;
            this.Thread = thread;
        }

        public IReflectionProvider ReflectionProvider { get; }

        public ICorDebugProcess Process { get; }

        public ICorDebugThread Thread { get; }
    }
}
