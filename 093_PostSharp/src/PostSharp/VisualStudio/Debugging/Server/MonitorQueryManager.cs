/*
 * Keeps a C# language descriptor built from Microsoft's vendor and C# language ids, and a loading
 * check that reports success without reading the runtime instance or thread it is given.
 */
using PostSharp.VisualStudio.Debugging.Server.Reflection;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation;
using Microsoft.VisualStudio.Debugger.Clr.NativeVarInfo;
using System.IO;
using PostSharp.VisualStudio.Debugging.Server.CorDebug;

namespace PostSharp.VisualStudio.Debugging.Server
{
    internal static class MonitorQueryManager
    {
        /// <summary>
        /// Created once, when the class is first used, and shared by every caller.
        /// </summary>
        private static readonly DkmLanguage language = DkmLanguage.Create("C#", new DkmCompilerId(DkmVendorId.Microsoft, DkmLanguageId.CSharp));

        public static bool EnsureDebuggerInteropClassLoaded( DkmClrRuntimeInstance runtimeInstance, DkmThread thread )
        {
            return true;
        }
    }
}
