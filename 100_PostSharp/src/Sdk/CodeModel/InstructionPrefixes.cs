/*
 * IL instruction prefixes, packed into one value.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    public enum InstructionPrefixes
    {
        None = 0,
        /// <summary>
        /// The Unaligned values form a two-bit field, not independent flags. Unaligned4 is 3, so
        /// test with UnalignedMask and compare rather than using HasFlag.
        /// </summary>
        Unaligned1 = 1,
        Unaligned2 = 2,
        Unaligned4 = 3,
        UnalignedMask = 3,
        Volatile = 4,
        Tail = 8,
        Constrained = 16,
        ReadOnly = 32,
        All = UnalignedMask | Volatile | Tail | Constrained | ReadOnly
    }
}
