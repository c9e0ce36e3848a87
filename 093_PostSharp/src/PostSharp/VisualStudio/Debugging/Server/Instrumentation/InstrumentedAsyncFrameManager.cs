/*
 * Keeps one InstrumentedAsyncFrame per async call id inside each app domain, so every stop in the
 * same async call reuses the frame and its armed breakpoints. GetFrame creates a frame on first
 * sight, and RemoveFrame drops the entry.
 */
using System.Collections.Concurrent;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;
using PostSharp.VisualStudio.Debugging.Common.Stack;

namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    internal class InstrumentedAsyncFrameManager : IInstrumentedAsyncFrameManager
    {
        private readonly ConcurrentDictionary<IRuntimeAppDomain, ConcurrentDictionary<long, InstrumentedAsyncFrame>>
            _frames
                = new ConcurrentDictionary<IRuntimeAppDomain,
                    ConcurrentDictionary<long, InstrumentedAsyncFrame>>();

        /// <summary>
        /// The app domain comes from the module of the frame's Method. newFrame is true when the
        /// creation factory ran during this call, which the provider uses to arm breakpoints once
        /// per call id.
        /// </summary>
        public InstrumentedAsyncFrame GetFrame(AsyncFrame asyncFrame, out bool newFrame)
        {
            IRuntimeAppDomain? appDomain = asyncFrame.Method.DeclaringModule.RuntimeModuleInstance.AppDomain;
            ConcurrentDictionary<long, InstrumentedAsyncFrame>? instrumentedAsyncFramesPerAppDomain
                = this._frames.GetOrAdd(appDomain, _ => new ConcurrentDictionary<long, InstrumentedAsyncFrame>());

            bool newFrameLocal = false;
            InstrumentedAsyncFrame? frame = instrumentedAsyncFramesPerAppDomain.GetOrAdd(asyncFrame.AsyncCallId, _ =>
            {
                newFrameLocal = true;
                return new InstrumentedAsyncFrame(asyncFrame);
            });

            newFrame = newFrameLocal;

            return frame;
        }

        public void RemoveFrame(InstrumentedAsyncFrame asyncFrame)
        {
            // If the app domain has no entry, nothing happens.
            if (this._frames.TryGetValue(asyncFrame.MoveNextMethod.DeclaringModule.RuntimeModuleInstance.AppDomain,
                    out ConcurrentDictionary<long, InstrumentedAsyncFrame>? instrumentedAsyncFramesPerAppDomain))
            {
                instrumentedAsyncFramesPerAppDomain.TryRemove(asyncFrame.AsyncCallId, out _);
            }
        }
    }
}
