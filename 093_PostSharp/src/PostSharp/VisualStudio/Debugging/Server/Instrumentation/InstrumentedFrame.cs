/*
 * Base for a tracked frame, holding its method, IL and native offsets, frame base and the
 * breakpoint instances armed for it. Disposing the frame disposes each of those instances.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using PostSharp.VisualStudio.Debugging.Common.Reflection;

namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    internal abstract class InstrumentedFrame : IDisposable
    {
        protected volatile int _ilOffset;
        protected volatile int _nativeOffset;
        /// <summary>
        /// C# disallows volatile on long, so Interlocked keeps reads and writes atomic in 32-bit
        /// processes.
        /// </summary>
        protected long _frameBase;
        public bool StepOverAspects { get; set; }

        public ConcurrentBag<InstrumentedBreakpointInstance> AssociatedBreakpoints { get; } = new();
        public IReflectedMethod Method { get; protected init; }

        public bool Disposed { get; private set; }
        public int IlOffset => this._ilOffset;
        public int NativeOffset => this._nativeOffset;
        public long? FrameBase => Interlocked.Read(ref this._frameBase);

        ~InstrumentedFrame()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The loop runs whether or not disposing is true, so finalization also disposes the
        /// instances.
        /// </summary>
        private void Dispose(bool disposing)
        {
            this.Disposed = true;

            foreach (var breakpointInstance in this.AssociatedBreakpoints)
            {
                breakpointInstance.Dispose();
            }
        }
    }
}
