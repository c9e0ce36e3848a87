/*
 * Bit flags for red, green and blue, combinable with bitwise OR.
 */
using System;

namespace PostSharp.VisualStudio
{
    [Flags]
    public enum IconMask
    {
        None = 0,
        Red = 1,
        Green = 2,
        Blue = 4,
    }
}
