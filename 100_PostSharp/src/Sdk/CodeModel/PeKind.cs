/*
 * Names the PE header kinds PE32 and PE32+, with None as zero.
 */
namespace PostSharp.Sdk.CodeModel
{
    public enum PeKind : ushort
    {
        None = 0,
        Pe32 = 0x010B,
        Pe32Plus = 0x020B
    }
}
