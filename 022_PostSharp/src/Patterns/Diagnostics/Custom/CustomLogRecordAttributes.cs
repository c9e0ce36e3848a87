/*
 * Flags that choose which parts of a custom log record are written, plus a plain enumeration that
 * names each part.
 */
using System;
using System.Runtime.CompilerServices;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Custom
{
    [Flags]
    public enum CustomLogRecordAttributes
    {
        None = 0,
        WriteActivityDescription = 1,
        WriteActivityOutcome = 2,
        /// <summary>
        /// Combines both lower bits: 1 | 2 = 3.
        /// </summary>
        WriteActivityDescriptionAndOutcome = 3,
        WriteMessage = 4

    }

    public enum CustomLogRecordItem
    {
        Message = 0,
        ActivityDescription = 1,
        ActivityOutcome = 2
    }
}
