/*
 * Reads one local-variable record: a fixed-size VariableRecord copied raw from the reader, then
 * the variable name, handing the record's type index back to the caller.
 */
using System;
using PostSharp.Sdk.Binary.Debug;

internal unsafe class DebugVariable : IDebugVariable
{
    readonly uint ordinal;
    readonly string name;
    readonly ushort flags;
    
    internal DebugVariable(RecordReader bits, out uint typind)
    {
        VariableRecord slot;
        bits.ReadBytes((byte*)&slot, sizeof(VariableRecord));
        bits.ReadString(out this.name);

        this.ordinal = slot.Index;
        this.flags = slot.Flags;
        typind = slot.TypeIndex;
    }

    #region IDebugVariable Members

    public string Name
    {
        get { return name; }
    }

    bool IDebugVariable.IsCompilerGenerated
    {
        // Bit 0x0004 of the record flags marks a compiler-generated variable.
        get { return (this.flags & 0x0004) != 0; }
    }

    int IDebugVariable.Ordinal
    {
        get { return unchecked( (int) this.ordinal ); }
    }

    #endregion
}
