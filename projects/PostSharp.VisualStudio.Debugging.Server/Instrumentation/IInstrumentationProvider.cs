using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;
using PostSharp.VisualStudio.Debugging.Common.Stack;

namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    /// <summary>
    /// Decides which frames of a runtime instance are woven code and instruments them (one provider per runtime instance).
    /// </summary>
    internal interface IInstrumentationProvider
    {
        IRuntimeInstance RuntimeInstance { get; }

        InstrumentedThreadManager ThreadManager { get; }

        InstrumentedBreakpointManager BreakpointManager { get; }

        InstrumentedAsyncFrameManager AsyncFrameManager { get; }

        bool IsInstrumentable(StackFrame stackFrame);

        bool IsInstrumentable(AsyncFrame asyncFrame);

        InstrumentedStackFrame Instrument(IRuntimeThread thread, StackFrame stackFrame, bool stepOverAspectsEnabled, bool justMyCodeEnabled);

        InstrumentedAsyncFrame Instrument(AsyncFrame asyncFrame, bool stepOverAspectsEnabled, bool justMyCodeEnabled);
    }
}
