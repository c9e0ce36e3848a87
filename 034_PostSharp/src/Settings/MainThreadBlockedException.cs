/*
 * Exception that records its own stack trace, with file and line details, when it is built, so it
 * can be reported without being thrown. Each constructor calls Init, and the overridden StackTrace
 * property returns that recorded trace.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PostSharp.Settings
{
    public class MainThreadBlockedException : Exception
    {
        private StackTrace stackTrace;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MainThreadBlockedException() : base()
        {
            Init();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MainThreadBlockedException(string message) : base( message)
        {
            Init();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MainThreadBlockedException(string message, Exception inner) : base(message, inner)
        {
            Init();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Init()
        {
            // Skipping two frames drops Init and the constructor, so the trace starts at the code
            // that created the exception; NoInlining on both keeps those two frames real so the
            // count stays right.
            this.stackTrace = new StackTrace(2, true);
        }

        public override string StackTrace => this.stackTrace.ToString();
    }
}
