/*
 * An exception that records, when it is built, the stack of the code that created it and reports
 * that trace instead of the throw-site trace, so it carries a useful stack even if it is never
 * thrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings
{
    [Immutable]
    public class MainThreadBlockedException : Exception
    {
        private StackTrace stackTrace;

        public MainThreadBlockedException()
        {
            Init();
        }

        public MainThreadBlockedException(string message) : base(message)
        {
            Init();
        }

        public MainThreadBlockedException(string message, Exception inner) : base(message, inner)
        {
            Init();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Init() 
        {
            // Skipping two frames drops Init and the constructor, so the trace starts at the
            // creator; NoInlining on Init keeps that frame count right.
            stackTrace = new StackTrace(2, true);
        }
        
        public override string StackTrace
        {
            get { return stackTrace.ToString(); }
        }
    }
}
