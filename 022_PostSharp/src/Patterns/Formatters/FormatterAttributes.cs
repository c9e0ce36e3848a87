/*
 * Flag bits describing a formatter; the values are powers of two and may be combined.
 */
using System;

namespace PostSharp.Patterns.Formatters
{
    [Flags]
    public enum FormatterAttributes
    {
        None = 0,
        Normal = 1,
        Dynamic = 2,
        Converter = 4,
        Default = 8
    }
}
