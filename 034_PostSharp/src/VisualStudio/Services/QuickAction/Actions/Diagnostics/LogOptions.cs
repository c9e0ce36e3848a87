/*
 * Log content bit flags; IncludeParameterName | IncludeParameterValue gives 0x06, and Default is
 * its own bit, 0x20.
 */
using System;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;

[Flags]
internal enum LogOptions
{
    None = 0,
    IncludeParameterType = 0x01,
    IncludeParameterName = 0x02,
    IncludeParameterValue = 0x04,
    IncludeReturnValue = 0x08,
    IncludeThisArgument = 0x10,
    Default = 0x20
}
