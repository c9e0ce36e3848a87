/*
 * Bit flags for how one instruction block relates to another. The two masks let a single test also
 * accept equality, for example (relation & ContainsOrEqualsMask) != 0.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    internal enum InstructionBlockRelation : byte
    {
        IsEqual = 0x01,
        IsContained = 0x02,
        Contains = 0x04,
        Intersects = 0x08,
        IsDisjoint = 0x10,

        ContainsOrEqualsMask = Contains | IsEqual,
        IsContainedOrEqualsMask = IsContained | IsEqual,
    }
}
