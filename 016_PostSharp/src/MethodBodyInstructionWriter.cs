/*
 * Encodes CIL instructions for one method body into a buffer, picking the shortest form for
 * integer constants, argument and local indexes, and branches. Branch and switch targets are first
 * written as placeholders; a writer that is not dry records each placeholder's raw address and
 * body-relative reference offset as a BranchFixup, and ResolveFixups later patches them once the
 * final sequence offsets are known. All offsets are measured from the buffer offset at
 * construction. An optional table of estimated sequence addresses lets branches use near form, an
 * optional ordinal table remaps every local access, and sequence points are collected only for
 * modules with debug info and handed to the symbol writer by FlushSequencePoints.
 */
using System;
using System.Collections.Generic;

using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.Utilities;
using PostSharp.Reflection;

internal unsafe class MethodBodyInstructionWriter : BaseInstructionWriter
{
    private readonly ModuleWriter moduleWriter;
    /// <summary>
    /// One entry per branch or switch operand written as a placeholder; null for a dry writer, so
    /// nothing is recorded then.
    /// </summary>
    private readonly List<BranchFixup> instructionSequenceReferences;

    private readonly BufferWriter bufferWriter;
    private readonly MethodDefDeclaration methodDef;
    private readonly bool isStatic;
    /// <summary>
    /// Estimated body-relative start of each instruction sequence, indexed by sequence token; when
    /// null, every branch is emitted in far form.
    /// </summary>
    private readonly int[] estimatedInstructionSequenceAddresses;
    /// <summary>
    /// Buffer offset at construction; every offset stored in fixups and sequence points is relative
    /// to it.
    /// </summary>
    private readonly int bodyStart;
    /// <summary>
    /// Maps each original local ordinal to its new ordinal; when non-null, every local load, store
    /// and address load is rewritten through it.
    /// </summary>
    private readonly int[] newLocalVariableOrdinals;

    // The sequence points inside this method body.
    private List<KeyValuePair<int, SymbolSequencePoint>> sequencePoints;

    /// <summary>
    /// A dry writer emits exactly the same bytes, placeholders included, but creates neither the
    /// fixup list nor the sequence point list.
    /// </summary>
    public MethodBodyInstructionWriter(MethodDefDeclaration methodDef, ModuleWriter moduleWriter, BufferWriter bufferWriter,
                             bool dry, int[] estimatedInstructionSequenceAddresses, int[] newLocalVariableOrdinals)
    {
        this.methodDef = methodDef;
        this.moduleWriter = moduleWriter;
        this.bufferWriter = bufferWriter;
        this.isStatic = methodDef.IsStatic;
        this.bodyStart = bufferWriter.Offset;
        this.estimatedInstructionSequenceAddresses = estimatedInstructionSequenceAddresses;
        this.newLocalVariableOrdinals = newLocalVariableOrdinals;

        if ( !dry )
        {
            this.instructionSequenceReferences = new List<BranchFixup>();
            if ( this.methodDef.Module.HasDebugInfo )
            {
                this.sequencePoints = new List<KeyValuePair<int, SymbolSequencePoint>>();
            }
        }
    }

    /// <summary>
    /// Each fixup's delta is the final offset of the target sequence minus the fixup's reference
    /// offset, which is the start of the next instruction for branches and the end of the jump
    /// table for switch. Example: br.s with opcode at body offset 10 has its operand at 11 and
    /// reference offset 12; a target at 40 writes 28 into that byte. The writes go through the raw
    /// addresses captured at emission, so the buffer bytes must still be at those addresses, and
    /// the writer must not be dry, since only then does the list exist.
    /// </summary>
    public void ResolveFixups( int[] sequenceOffsets, int bodyOffset)
    {
        foreach ( BranchFixup reference in this.instructionSequenceReferences )
        {
            int destinationAddress = sequenceOffsets[reference.targetToken];
            int fixedDelta = destinationAddress - reference.instructionOffset;

            if ( reference.isNear )
            {
                sbyte* referencePtr = (sbyte*) (void*) reference.operandAddress;
                *referencePtr = (sbyte) fixedDelta;
            }
            else
            {
                int* referencePtr = (int*) (void*) reference.operandAddress;
                *referencePtr = fixedDelta;
            }
        }
    }
 

    /// <summary>
    /// Opcode numbers above 0xFF take two bytes written high byte first: a value of 0xFE16 emits
    /// 0xFE then 0x16, while 0x2A emits the single byte 0x2A.
    /// </summary>
    private void EmitOpCode( OpCodeNumber opCode )
    {
        if ( ((ushort) opCode & 0xFF00) != 0 )
        {
            this.bufferWriter.WriteByte( (byte) ((ushort) opCode >> 8) );
        }
        this.bufferWriter.WriteByte( (byte) ((ushort) opCode & 0xFF) );
    }

    /// <summary>
    /// Uses the short opcode with a signed one-byte operand when value lies in -128..127, otherwise
    /// the long opcode with four bytes: 100 gives 2 bytes in total, 200 gives 5 bytes.
    /// </summary>
    private void EmitInt32( OpCodeNumber opCode1, OpCodeNumber opCode4, int value )
    {
        if (value <= 127 && value >= -128 )
        {
            this.EmitOpCode( opCode1 );
            this.bufferWriter.WriteSByte( (sbyte) value ) ;
        } else
        {
            this.EmitOpCode( opCode4 );
            this.bufferWriter.WriteInt32( value );
        }
    }

    /// <summary>
    /// Same choice as EmitInt32, but the long form carries a two-byte operand; for argument and
    /// local ordinals, anything above 127 therefore takes the long form.
    /// </summary>
    private void EmitInt16( OpCodeNumber opCode1, OpCodeNumber opCode4, short value )
    {
        if (value <= 127 && value >= -128 )
        {
            this.EmitOpCode( opCode1 );
            this.bufferWriter.WriteSByte( (sbyte) value ) ;
        } else
        {
            this.EmitOpCode( opCode4 );
            this.bufferWriter.WriteInt16( value );
        }
    }



    /// <summary>
    /// Each prefix flag present in the mask emits its own opcode, in the fixed order readonly,
    /// tail, volatile, unaligned.
    /// </summary>
    public override void EmitPrefix(InstructionPrefixes prefix)
    {
        if ( (prefix & InstructionPrefixes.ReadOnly) != 0 )
        {
            this.EmitOpCode( OpCodeNumber.Readonly );
        }

        if ( (prefix & InstructionPrefixes.Tail) != 0 )
        {
            this.EmitOpCode( OpCodeNumber.Tail );
        }

        if ( (prefix & InstructionPrefixes.Volatile) != 0 )
        {
            this.EmitOpCode( OpCodeNumber.Volatile );
        }

        if ( (prefix & InstructionPrefixes.Unaligned4) != 0 )
        {
            this.EmitOpCode( OpCodeNumber.Unaligned );

            // Unaligned4 acts as the mask for the alignment bits; the masked value selects an
            // alignment byte of 1, 2 or 4 after the unaligned opcode, and any other masked
            // combination throws.
            switch (prefix & InstructionPrefixes.Unaligned4)
            {
                case InstructionPrefixes.Unaligned1:
                    this.bufferWriter.WriteByte( 1 );
                    break;

                case InstructionPrefixes.Unaligned2:
                    this.bufferWriter.WriteByte( 2 );
                    break;

                case InstructionPrefixes.Unaligned4:
                    this.bufferWriter.WriteByte( 4 );
                    break;

                default:
                    throw ExceptionHelper.CreateInvalidEnumerationValueException( prefix, "prefix" );
            }
        }
    }


    /// <summary>
    /// A generic parameter is swapped for the type the module resolves from its cached parameter of
    /// the same ordinal and kind, so the token emitted refers to that type rather than to the
    /// GenericParam row.
    /// </summary>
    private void EmitMetadata( OpCodeNumber opCode, MetadataDeclaration metadata )
    {
        // We need to replace boxed generic params with boxed generic arg types.
        if ( metadata.GetTokenType() == TokenType.GenericParam)
        {
            GenericParameterDeclaration genericParameter = (GenericParameterDeclaration) metadata;
            metadata = (MetadataDeclaration) this.methodDef.Module.GetType( this.methodDef.Module.Cache.GetGenericParameter(genericParameter.Ordinal, genericParameter.Kind) );
        }

        this.EmitOpCode( opCode );
        // Move(4) yields the four-byte operand slot, which is passed as a pointer to the module
        // writer to receive the mapped metadata token.
        this.moduleWriter.SetMappedMetadataToken( metadata, (uint*) this.bufferWriter.Move(4) );
    }


    public override void EmitPrefixType(OpCodeNumber opCode, ITypeSignature type)
    {
        this.EmitMetadata( opCode, (MetadataDeclaration) this.methodDef.Module.GetType( type ) );
    }


    public override void EmitInstruction(OpCodeNumber opCode)
    {
        // When locals are being remapped, the one-byte ldloc.0..3 and stloc.0..3 forms carry an
        // implicit ordinal, so they are routed through EmitLocals to be remapped and re-encoded
        // like any other local access.
        if ( this.newLocalVariableOrdinals != null )
        {
            switch (opCode)
            {
                case OpCodeNumber.Ldloc_0:
                    this.EmitLocals( OpCodeNumber.Ldloc, 0 );
                    return;
                case OpCodeNumber.Ldloc_1:
                    this.EmitLocals( OpCodeNumber.Ldloc, 1 );
                    return;
                case OpCodeNumber.Ldloc_2:
                    this.EmitLocals( OpCodeNumber.Ldloc, 2 );
                    return;
                case OpCodeNumber.Ldloc_3:
                    this.EmitLocals( OpCodeNumber.Ldloc, 3 );
                    return;
                case OpCodeNumber.Stloc_0:
                    this.EmitLocals( OpCodeNumber.Stloc, 0 );
                    return;
                case OpCodeNumber.Stloc_1:
                    this.EmitLocals( OpCodeNumber.Stloc, 1 );
                    return;
                case OpCodeNumber.Stloc_2:
                    this.EmitLocals( OpCodeNumber.Stloc, 2 );
                    return;
                case OpCodeNumber.Stloc_3:
                    this.EmitLocals( OpCodeNumber.Stloc, 3 );
                    return;
            }
        }

        this.EmitOpCode( opCode );
    }

    public override void EmitInstructionField(OpCodeNumber opCode, IField field)
    {
        this.EmitMetadata( opCode, (MetadataDeclaration) field  );
    }

    public override void EmitInstructionByte(OpCodeNumber opCode, byte value)
    {
        this.EmitOpCode( opCode );
        this.bufferWriter.WriteByte( value );
    }

    public override void EmitInstructionInt64(OpCodeNumber opCode, long value)
    {
        this.EmitOpCode( opCode );
        this.bufferWriter.WriteInt64( value );
    }

    /// <summary>
    /// Both ldc.i4 forms are normalized to the shortest encoding: -1..7 use the one-byte
    /// ldc.i4.m1..ldc.i4.7 opcodes, so 5 takes 1 byte, -2 becomes ldc.i4.s with 2 bytes, and 1000
    /// becomes ldc.i4 with 5 bytes.
    /// </summary>
    public override void EmitInstructionInt32(OpCodeNumber opCode, int value)
    {
        switch (opCode)
        {
            case OpCodeNumber.Ldc_I4_S:
            case OpCodeNumber.Ldc_I4:
                switch (value)
                {
                    case -1:
                        this.EmitOpCode( OpCodeNumber.Ldc_I4_M1 );
                        break;
                    case 0:
                        this.EmitOpCode( OpCodeNumber.Ldc_I4_0 );
                        break;
                    case 1:
                        this.EmitOpCode( OpCodeNumber.Ldc_I4_1 );
                        break;
                    case 2:
                        this.EmitOpCode( OpCodeNumber.Ldc_I4_2 );
                        break;
                    case 3:
                        this.EmitOpCode( OpCodeNumber.Ldc_I4_3 );
                        break;
                    case 4:
                        this.EmitOpCode( OpCodeNumber.Ldc_I4_4 );
                        break;
                    case 5:
                        this.EmitOpCode( OpCodeNumber.Ldc_I4_5 );
                        break;
                    case 6:
                        this.EmitOpCode( OpCodeNumber.Ldc_I4_6 );
                        break;
                    case 7:
                        this.EmitOpCode( OpCodeNumber.Ldc_I4_7 );
                        break;
                    default:
                        this.EmitInt32( OpCodeNumber.Ldc_I4_S, OpCodeNumber.Ldc_I4, value );
                        break;
                }
                break;

            // Every other opcode keeps its opcode and gets the value as a four-byte operand
            // unchanged.
            default:
                this.EmitOpCode( opCode );
                this.bufferWriter.WriteInt32( value );
                break;
        }
    }

    public override void EmitInstructionInt16(OpCodeNumber opCode, short value)
    {
        this.EmitOpCode( opCode );
        this.bufferWriter.WriteInt16( value );
    }


    public override void EmitInstructionSingle(OpCodeNumber opCode, float value)
    {
        this.EmitOpCode( opCode );
        this.bufferWriter.WriteSingle( value );
    }


    public override void EmitInstructionDouble(OpCodeNumber opCode, double value)
    {
        this.EmitOpCode( opCode );
        this.bufferWriter.WriteDouble( value );
    }


    public override void EmitInstructionString(OpCodeNumber opCode, LiteralString value)
    {
        this.EmitOpCode( opCode );
        // A user-string token is the string's heap index with 0x70 as its top byte, the CIL
        // metadata token type for user strings.
        this.bufferWriter.WriteUInt32( this.moduleWriter.ImageWriter.GetLiteralStringIndex( value ) | 0x70000000u );
    }



    public override void EmitInstructionMethod(OpCodeNumber opCode, IMethod method)
    {
        this.EmitMetadata( opCode, (MetadataDeclaration) method );
    }

    /// <summary>
    /// Reserves room for the opcode, the four-byte count and one four-byte entry per target before
    /// writing anything, then emits every entry as a far placeholder.
    /// </summary>
    public override void EmitSwitchInstruction(InstructionSequence[] instructionSequences)
    {
        this.bufferWriter.Reserve( 6 + 4 * instructionSequences.Length );

        this.EmitOpCode( OpCodeNumber.Switch );
        this.bufferWriter.WriteUInt32( (uint) instructionSequences.Length );
        
        // Every entry uses the end of the jump table as its reference offset: a switch at body
        // offset 20 with 3 targets has its count at 21..24, so the base is 25 + 12 = 37.
        int baseOffset = this.bufferWriter.Offset - this.bodyStart + instructionSequences.Length * 4;

        foreach ( InstructionSequence instructionSequence in instructionSequences )
        {
            this.EmitSequenceReference( baseOffset, instructionSequence, false, OpCodeNumber.Switch );
        }
    }

    /// <summary>
    /// Writes a placeholder of -128 for a near operand or int.MinValue for a far operand, so a dry
    /// writer still produces bytes of the correct size, and records a fixup only when the list
    /// exists.
    /// </summary>
    private void EmitSequenceReference( int baseOffset, InstructionSequence instructionSequence, bool near, OpCodeNumber opCode )
    {
        // The operand's address is captured before the placeholder is written, since ResolveFixups
        // later writes the real delta through this pointer.
        byte* referenceAddress = this.bufferWriter.GetAddress( 4 );

        if (near)
        {
            this.bufferWriter.WriteSByte( -128 );
        }
        else
        {
            this.bufferWriter.WriteInt32( int.MinValue );
        } 

        if  ( this.instructionSequenceReferences != null )
        {
            this.instructionSequenceReferences.Add(new BranchFixup( (IntPtr) (void*) referenceAddress, baseOffset, instructionSequence.Token, near, opCode ) );
        }
    }

    /// <summary>
    /// A TypeSignature is turned into its TypeSpec row by a lookup on the module's TypeSpecs; any
    /// other type is used as a metadata declaration directly.
    /// </summary>
    public override void EmitInstructionType(OpCodeNumber opCode, ITypeSignature type)
    {
        MetadataDeclaration typeMetadata;

        TypeSignature typeSignature = type as TypeSignature;
        if ( typeSignature != null )
        {
            typeMetadata = this.MethodBody.Module.TypeSpecs.GetBySignature( typeSignature, true );
        }
        else
        {
            typeMetadata = (MetadataDeclaration) type;
        }

        this.EmitMetadata( opCode, typeMetadata );
    }


    /// <summary>
    /// Loads use the one-byte ldarg.0..3 forms when they fit; starg and ldarga have no such forms
    /// and always take the short or long indexed form.
    /// </summary>
    public override void EmitInstructionParameter(OpCodeNumber opCode, ParameterDeclaration parameter)
    {
        // Instance methods have the implicit this argument at index 0, so declared parameters
        // shift up by one: parameter 0 of an instance method becomes ldarg.1, while parameter 5 of
        // a static method becomes ldarg.s 5.
        int ordinal = parameter.Ordinal + (this.isStatic ? 0 : 1);

        switch (opCode)
        {
            case OpCodeNumber.Ldarg:
            case OpCodeNumber.Ldarg_S:
                switch (ordinal)
                {
                    case 0:
                        this.EmitOpCode( OpCodeNumber.Ldarg_0 );
                        break;
                    case 1:
                        this.EmitOpCode( OpCodeNumber.Ldarg_1 );
                        break;
                    case 2:
                        this.EmitOpCode( OpCodeNumber.Ldarg_2 );
                        break;
                    case 3:
                        this.EmitOpCode( OpCodeNumber.Ldarg_3 );
                        break;
                    default:
                        this.EmitInt16( OpCodeNumber.Ldarg_S, OpCodeNumber.Ldarg, (short) ordinal);

                        break;
                }
                break;

            case OpCodeNumber.Starg:
            case OpCodeNumber.Starg_S:
                this.EmitInt16( OpCodeNumber.Starg_S, OpCodeNumber.Starg, (short) ordinal);
                break;

            case OpCodeNumber.Ldarga:
            case OpCodeNumber.Ldarga_S:
                this.EmitInt16( OpCodeNumber.Ldarga_S, OpCodeNumber.Ldarga, (short) ordinal);
                break;

            default:
                throw ExceptionHelper.Core.CreateArgumentException( "code", "IncompatibleOpCode", opCode );
        }

    }

    public override void EmitInstructionLocalVariable(OpCodeNumber opCode, LocalVariableSymbol localVariable)
    {
        int ordinal = localVariable.LocalVariable.Ordinal;
        this.EmitLocals( opCode, ordinal );
    }

    /// <summary>
    /// Remaps the ordinal first and only then picks the encoding, so the form follows the new
    /// index: with a table mapping 2 to 7, ldloc.2 becomes ldloc.s 7, and a new ordinal of 300
    /// becomes ldloc with a two-byte index.
    /// </summary>
    private void EmitLocals(OpCodeNumber opCode, int ordinal)
    {
        if ( this.newLocalVariableOrdinals != null )
        {
            ordinal = this.newLocalVariableOrdinals[ordinal];
        }

        switch (opCode)
        {
            case OpCodeNumber.Ldloc:
            case OpCodeNumber.Ldloc_S:
                switch (ordinal)
                {
                    case 0:
                        this.EmitOpCode( OpCodeNumber.Ldloc_0 );
                        break;
                    case 1:
                        this.EmitOpCode( OpCodeNumber.Ldloc_1 );
                        break;
                    case 2:
                        this.EmitOpCode( OpCodeNumber.Ldloc_2 );
                        break;
                    case 3:
                        this.EmitOpCode( OpCodeNumber.Ldloc_3 );
                        break;
                    default:
                        this.EmitInt16( OpCodeNumber.Ldloc_S, OpCodeNumber.Ldloc, (short) ordinal);
                        break;
                }
                break;

            case OpCodeNumber.Stloc:
            case OpCodeNumber.Stloc_S:
                switch (ordinal)
                {
                    case 0:
                        this.EmitOpCode( OpCodeNumber.Stloc_0 );
                        break;
                    case 1:
                        this.EmitOpCode( OpCodeNumber.Stloc_1 );
                        break;
                    case 2:
                        this.EmitOpCode( OpCodeNumber.Stloc_2 );
                        break;
                    case 3:
                        this.EmitOpCode( OpCodeNumber.Stloc_3 );
                        break;
                    default:
                        this.EmitInt16( OpCodeNumber.Stloc_S, OpCodeNumber.Stloc, (short) ordinal);
                        break;
                }
                break;

            case OpCodeNumber.Ldloca:
            case OpCodeNumber.Ldloca_S:
                this.EmitInt16( OpCodeNumber.Ldloca_S, OpCodeNumber.Ldloca, (short) ordinal);
                break;


            default:
                throw ExceptionHelper.Core.CreateArgumentException( "code", "IncompatibleOpCode", opCode );
        }
    }

    public override void EmitInstructionSignature(OpCodeNumber opCode, StandaloneSignatureDeclaration signature)
    {
        this.EmitMetadata( opCode, signature );
    }

    /// <summary>
    /// Without estimated addresses every branch is far; with them, the near form is chosen only
    /// when the estimated delta from the end of a two-byte near instruction lies in -125..127.
    /// Example: a branch at body offset 50 has reference point 52; a target estimated at 150 gives
    /// 98 and a near branch, one at 200 gives 148 and a far branch.
    /// </summary>
    public override void EmitBranchingInstruction(OpCodeNumber opCode, InstructionSequence instructionSequence)
    {
        OpCodeNumber opCodeNear, opCodeFar;
        FindBranchingOpCode( opCode, out opCodeNear, out opCodeFar );
        bool emitNearBranch;

        if ( this.estimatedInstructionSequenceAddresses != null )
        {
            // Note: CIL is an instruction set achitecture for a PC that branches relatively to
            // the beginning of the next instruction (except for switch, for which the reference
            // point is the first operand).

             // Compute the header of the branching instruction: it the branching
             // instruction has a near operand, then it's 2 bytes wide, otherwise it's 5.

            int referencePointBaseOffset = this.bufferWriter.Offset + 2 - this.bodyStart;
            int deltaOffset = this.estimatedInstructionSequenceAddresses[(int) instructionSequence.Token] - referencePointBaseOffset;

            emitNearBranch = (deltaOffset <= 127 && deltaOffset >= -125);
        }
        else
        {
            emitNearBranch = false;
        }

        // Note that we could reserve exactly 2 bytes in all cases and re-move the bufferWriter if we had to emit a far branch.

        this.bufferWriter.Reserve( 6 );

        // The estimate only fixes the instruction size here; the delta written into the operand is
        // computed later by ResolveFixups from the final sequence offsets.
        OpCodeNumber opCodeToEmit = emitNearBranch ? opCodeNear : opCodeFar;

        this.EmitOpCode( opCodeToEmit );

        // The reference offset is the start of the next instruction: one byte past the opcode for
        // a near branch, four bytes for a far branch.
        int referenceOffset = this.bufferWriter.Offset - this.bodyStart + (emitNearBranch ? 1 : 4);

        this.EmitSequenceReference( referenceOffset, instructionSequence, emitNearBranch, opCodeToEmit );
    }

    /// <summary>
    /// Records the body-relative offset of the next instruction to be written; nothing is kept when
    /// the writer is dry or the module has no debug info, because the list is null then.
    /// </summary>
    public override void EmitSymbolSequencePoint(SymbolSequencePoint sequencePoint)
    {
        if ( this.sequencePoints != null )
        {
            this.sequencePoints.Add( new KeyValuePair<int, SymbolSequencePoint>( this.bufferWriter.Offset - this.bodyStart, sequencePoint ) );
        }
    }

    internal bool HasSequencePoints()
    {
        return this.sequencePoints != null && this.sequencePoints.Count > 0;
    }

    /// <summary>
    /// The list is null for dry writers and modules without debug info; HasSequencePoints reports
    /// whether there is anything to pass on.
    /// </summary>
    internal void FlushSequencePoints()
    {
        this.moduleWriter.SymbolWriter.DefineSequencePoints( this.sequencePoints );
    }


    /// <summary>
    /// One pending operand to patch: where it lives in memory, its size, the sequence token it
    /// targets and the offset its delta is measured from.
    /// </summary>
    private struct BranchFixup
    {
        public readonly bool isNear;
        public readonly int targetToken;
        public readonly IntPtr operandAddress;
        /// <summary>
        /// Body-relative reference offset, the start of the next instruction for branches or the
        /// end of the jump table for switch, rather than the offset of the opcode itself.
        /// </summary>
        public readonly int instructionOffset;
        public readonly OpCodeNumber opCode;


        public BranchFixup(IntPtr operandAddress, int instructionOffset, int sequenceToken, bool near, OpCodeNumber opCode)
        {
            this.operandAddress = operandAddress;
            this.instructionOffset = instructionOffset;
            this.isNear = near;
            this.targetToken = sequenceToken;
            this.opCode = opCode;
        }

        public override string ToString()
        {
            return string.Format( "InstructionSequenceReference From={0:x4}, INstruction={1}", this.instructionOffset, this.opCode  );
        }

    }
}
