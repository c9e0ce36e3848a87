/*
 * Exception that reports the stack of the code that created it, captured at construction, instead
 * of the trace from where it is thrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PostSharp.Settings.Profiling {

    [PostSharp.Patterns.Threading.Immutable]
    public class MainThreadBlockedException : Exception {
        private StackTrace stackTrace;

        public MainThreadBlockedException() {
            this.Init();
        }

        public MainThreadBlockedException( string message ) : base( message ) {
            this.Init();
        }

        public MainThreadBlockedException( string message, Exception inner ) : base( message, inner ) {
            this.Init();
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        private void Init() {
            // Skipping two frames drops Init and the calling constructor; NoInlining keeps Init as
            // its own frame so that count holds.
            this.stackTrace = new StackTrace( 2, true );
        }

        public override string StackTrace => this.stackTrace.ToString();
    }
}
