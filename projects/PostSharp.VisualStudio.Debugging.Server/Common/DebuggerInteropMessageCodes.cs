using System;

namespace PostSharp.VisualStudio.Debugging.Common
{
    /// <summary>
    /// Codes of the control messages the IDE sends to the inspection query processor and the trace manager
    /// (<c>Parameter1</c> holds their options as an <see cref="int"/>).
    /// </summary>
    public enum DebuggerInteropMessageCodes
    {
        InspectionQueryProcessorRequest = 100,
        DebuggerTraceManagerRequest
    }

    [Flags]
    public enum InspectionQueryOptions
    {
        None = 0,
        EnableDebuggerInterop = 1,
        DisableDebuggerExtensions = 2
    }

    [Flags]
    public enum DebuggerTraceManagerOptions
    {
        None = 0,
        EnableDebuggerTrace = 1
    }
}
