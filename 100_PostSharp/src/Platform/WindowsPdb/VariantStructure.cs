/*
 * VARIANT-style explicit layout: a type tag at offset 0, with the long, bool, double and padding
 * fields sharing the value slot at offset 8.
 */
using System;
using System.Runtime.InteropServices;

namespace PostSharp.Platform.WindowsPdb
{
    [StructLayout(LayoutKind.Explicit)]
    internal struct VariantStructure
    {
        [FieldOffset(0)] private readonly short type;

        [FieldOffset(8)] private readonly long longValue;

        [FieldOffset(8)] private readonly VariantPadding padding;

        [FieldOffset(0)] private readonly decimal decimalValue;

        [FieldOffset(8)] private readonly bool boolValue;

        [FieldOffset(8)] private readonly long intValue;

        [FieldOffset(8)] private readonly double doubleValue;

        public VariantStructure(DateTime date)
        {
            // Zeroing first assigns every readonly field and clears bytes the ticks don't cover.
            this = new VariantStructure();
            this.longValue = date.Ticks;
            this.type = 7; // type must be VT_DATE
        }
    }
}
