/*
 * Flags for untracking an object; DetachTracker and Unadvise combine as 1 | 4 = 5.
 */
using System;

namespace PostSharp.Patterns.Recording
{
    [Flags]
    internal enum UntrackOptions
    {
        None = 0,
        DetachTracker = 1,
        Unadvise = 4


    }
}
