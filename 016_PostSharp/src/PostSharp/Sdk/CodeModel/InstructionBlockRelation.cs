/*
 * Each relation is its own bit, so the masks combine them. Test with (relation &
 * ContainsOrEqualsMask) != 0, where the mask is IsEqual | Contains = 5.
 */
namespace PostSharp.Sdk.CodeModel
{
#pragma warning disable 1591
    internal enum InstructionBlockRelation : byte
    {
        IsEqual = 1,
        IsContained = 2,
        Contains = 4,
        Intersects = 8,
        IsDisjoint = 16,

        // Masks
        ContainsOrEqualsMask = IsEqual | Contains,
        IsContainedOrEqualsMask = IsEqual | IsContained
    }
#pragma warning restore 1591
}
