/*
 * Packs a ValueKind into the low 2 bits of one byte and an index into the upper 6 bits, so indexes
 * run from 0 to 63.
 */
using System;
using System.Diagnostics.CodeAnalysis;

internal struct KindAndIndexByte
{
    private byte bits;
    public ValueKind Kind() { return (ValueKind)(this.bits & 3); }
    public void Kind(ValueKind value) { this.bits = (byte)((this.bits & ~3) | ((int)value)); }
    public uint Index() { return (uint)(this.bits >> 2); }
    public void Index(uint value) { this.bits = (byte)((this.bits & 3) | (value << 2)); }
}
