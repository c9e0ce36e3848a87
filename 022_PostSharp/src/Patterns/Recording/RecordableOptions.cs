/*
 * Option flags for recordable objects; Default, which is 0, sets none of them.
 */
using System;

namespace PostSharp.Patterns.Recording
{
    [Flags]
    internal enum RecordableOptions
    {
        Default = 0,
        AutoRecord = 1,
    }
}
