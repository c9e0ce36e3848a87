/*
 * A one-byte three-state flag whose zero value, Default, is neither True nor False.
 */
namespace PostSharp
{
    internal enum BoolWithDefault : byte
    {
        Default = 0,
        True = 1,
        False = 2,
    }
}
