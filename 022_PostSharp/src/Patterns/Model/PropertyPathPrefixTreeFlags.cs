/*
 * Three combinable bit flags; each value occupies its own bit.
 */
using System;

namespace PostSharp.Patterns.Model
{
    [Flags]
    internal enum PropertyPathPrefixTreeFlags
    {
        CurrentNodePresent = 1,
        FirstNodePresent = 2,
        SecondNodePresent = 4
    }
}
