/*
 * Log severities in ascending order from None = 0 to Critical = 6.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;

internal enum LogLevel
{
    None,
    Trace,
    Debug,
    Info,
    Warning,
    Error,
    Critical
}
