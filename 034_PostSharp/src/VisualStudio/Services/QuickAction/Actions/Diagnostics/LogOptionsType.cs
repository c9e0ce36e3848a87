/*
 * When logging applies; values start at 1, so default(LogOptionsType) is 0 and names no member.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;

internal enum LogOptionsType
{
    OnEntryAndExit = 1,
    OnEntryOnly = 2,
    OnException = 3
}
