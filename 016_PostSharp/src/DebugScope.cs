/*
 * Builds a tree of scopes from length-prefixed debug symbol records, exposing each scope's
 * offsets, locals and children through IDebugScope. The reading constructor counts one scope's
 * symbols, sizes its arrays, then fills them in a second pass. It recurses into nested blocks on
 * the same reader, so the reader has moved past each child before the parent continues.
 */
using System;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;

internal unsafe class DebugScope : IDebugScope
{
    readonly DebugConstant[] constants;
    readonly DebugVariable[] locals;
    readonly DebugScope[] children;
    readonly uint startOffset;
    readonly uint length;

    
    /// <summary>
    /// A flat scope with no children, starting at offset 0 and spanning length bytes.
    /// </summary>
    internal DebugScope(uint length, DebugVariable[] slots, DebugConstant[] constants)
    {
        this.constants = constants;
        this.locals = slots;
        this.children = new DebugScope[0];
        this.startOffset = 0;
        this.length = length;
    }

    internal DebugScope(uint funcOffset, ExtendedInfo block, RecordReader bits, ref NamespaceReferenceSymbolCollection usedNamespaces, out uint typind)
    {
        // Offsets become relative to the function: a header Timestamp of 0x1050 with funcOffset
        // 0x1000 gives 0x50, and the Checksum field serves as the length.
        this.startOffset = block.Header.Timestamp - funcOffset;
        this.length = block.Header.Checksum;
        typind = 0;

        // First pass: count children, slots, etc -- we need this for a fast allocation of a block of memory
        // This pass is dependent on the code in the switch of the 2nd pass
        int constantCount, childCount, varCount, usingCount;
        ScopeCounter.CountSymbols(bits, block.Header.Length, out constantCount, out childCount, out varCount, out usingCount);

        // Arrays are sized exactly from the counts, so storing more items of a kind than were
        // counted would throw IndexOutOfRangeException.
        this.constants = new DebugConstant[constantCount];
        this.children = new DebugScope[childCount];
        this.locals = new DebugVariable[varCount];

        // Created at the first scope that has namespace records and shared through the ref
        // parameter with every nested scope, so all levels fill one collection.
        if (usingCount > 0 && usedNamespaces == null)
        {
            // No preallocation.
            usedNamespaces = new NamespaceReferenceSymbolCollection(usingCount);
        }

        int constantIndex = 0;
        int childIndex = 0;
        int slotIndex = 0;

        while (bits.GetPosition() < block.Header.Length)
        {
            ushort len;
            bits.ReadUInt16(out len);

            int index = bits.GetPosition();
            // Every case seeks to nextSymbol, so record kinds the switch ignores or reads only in
            // part are skipped whole.
            int nextSymbol = bits.GetPosition() + len;
            bits.Seek(index);

            ushort code;
            bits.ReadUInt16(out code);

            switch ((SymbolKind)code)
            {
                case SymbolKind.BLOCK32:
                    {
                        ExtendedInfo function = new ExtendedInfo();
                        bits.ReadBytes((byte*)&function.Header, sizeof(ExtendedInfo.ExtendedHeader));
                        bits.ReadName(out function.Name);
                        bits.Seek(nextSymbol);

                        // typind is overwritten here and by each variable record, so the caller
                        // sees the value from the last one read.
                        children[childIndex++] = new DebugScope(funcOffset, function, bits, ref usedNamespaces, out typind);
                    }
                    break;
                case SymbolKind.MANSLOT:
                    locals[slotIndex++] = new DebugVariable(bits, out typind);
                    bits.Seek(nextSymbol);
                    break;
                case SymbolKind.MANSYM:
                    {
                        string moduleName;
                        bits.ReadString(out moduleName);
                        usedNamespaces.AddIfAbsent( new NamespaceReferenceSymbol(moduleName) );
                        bits.Seek(nextSymbol);
                    }
                    break;
                case SymbolKind.END:
                    bits.Seek(nextSymbol);
                    break;
                case SymbolKind.MANCONSTANT:
                    constants[constantIndex++] = new DebugConstant(bits);
                    bits.Seek(nextSymbol);
                    break;
                default:
                    bits.Seek(nextSymbol);
                    break;
            }
        }

        if (bits.GetPosition() != block.Header.Length)
            throw new Exception("Not at S_END");
        
        // The first ushort is skipped and the second must be the END kind, otherwise an exception
        // is thrown.
        ushort ignore;
        bits.ReadUInt16(out ignore);
        
        ushort len2;
        bits.ReadUInt16(out len2);
        if (len2 != (int) SymbolKind.END)
            throw new Exception("Missing S_END");
    }

    #region IDebugScope Members

    IDebugScope[] IDebugScope.GetChildren()
    {
        return children;
    }

    IDebugVariable[] IDebugScope.GetLocals()
    {
        return locals;
    }

    public int StartOffset
    {
        get
        {
            return unchecked( (int) this.startOffset );
        }
    }

    public int EndOffset
    {
        get
        {
            // For start 0x50 and length 0x20 this is 0x70; the unchecked cast turns values above
            // int.MaxValue negative.
            return unchecked((int)(this.startOffset + this.length));
        }
    }
    #endregion
}
