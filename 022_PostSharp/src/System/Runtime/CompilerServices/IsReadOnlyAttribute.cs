/*
 * Declares an empty sealed attribute, internal to this assembly, with no members or logic.
 */
using System;

namespace System.Runtime.CompilerServices
{
    internal sealed class IsReadOnlyAttribute : Attribute
    {
    }
}
