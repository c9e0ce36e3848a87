/*
 * Independent bit flags describing a generic map: Identity (1) and NonEmpty (2).
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    internal enum GenericMapFlags
    {
        None = 0,
        Identity = 1,
        NonEmpty = 2
    }
}
