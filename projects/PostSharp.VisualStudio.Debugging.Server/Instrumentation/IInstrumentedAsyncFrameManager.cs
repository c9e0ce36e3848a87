using PostSharp.VisualStudio.Debugging.Common.Stack;

namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    /// <summary>
    /// Keeps the instrumented frames of asynchronous calls, per application domain and async call.
    /// </summary>
    internal interface IInstrumentedAsyncFrameManager
    {
        InstrumentedAsyncFrame GetFrame(AsyncFrame asyncFrame, out bool newFrame);

        void RemoveFrame(InstrumentedAsyncFrame asyncFrame);
    }
}
