/*
 * Writes the IL of one method body into a BufferWriter and picks the shortest encoding it can for
 * each instruction. Small constants, arguments and locals get macro forms, operands that fit in a
 * signed byte get 8-bit forms, and branches get the short form when the estimated target addresses
 * show the jump fits in a signed byte. All recorded offsets are relative to the buffer offset
 * taken at construction. Branch and switch operands are written as placeholders and, unless the
 * writer is dry, are recorded with their buffer address and target token. Sequence points are
 * collected only when the writer is not dry and a debug writer exists.
 */
using System;
using System.Collections.Generic;
using PostSharp.Reflection;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Utilities;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Binary
{

    /// <summary>
    /// Implementation of the <see cref="InstructionWriter"/> class that writes IL instructions
    /// to a method body.
    /// </summary>
    internal partial class BinaryInstructionWriter : BaseInstructionWriter
    {
        /// <summary>
        /// Supplies metadata tokens for operands, and through DebugWriter, the symbol writer that
        /// receives sequence points.
        /// </summary>
        private readonly ModuleWriter moduleWriter;
        /// <summary>
        /// Null when the writer is dry, so branch placeholders are then not recorded.
        /// </summary>
        private readonly List<InstructionSequenceReference> instructionSequenceReferences;
        private readonly BufferWriter writer;
        private readonly MethodDefDeclaration method;
        /// <summary>
        /// True when the method is static; for instance methods argument 0 is this, so parameter
        /// ordinals are shifted by one.
        /// </summary>
        private readonly bool isStatic;
        /// <summary>
        /// Estimated offsets, relative to the method start and indexed by instruction sequence
        /// token; when null, every branch is emitted in its long form.
        /// </summary>
        private readonly int[] estimatedInstructionSequenceAddresses;
        /// <summary>
        /// Maps an original local variable ordinal to its ordinal after optimization; when set,
        /// even ldloc.N and stloc.N instructions are routed through the mapping.
        /// </summary>
        private readonly int[] newLocalVariableOrdinals;
        /// <summary>
        /// Buffer offset where this method body begins; it is subtracted from writer.Offset so that
        /// every recorded offset is relative to the method body.
        /// </summary>
        private readonly int initialOffset;

        /// <summary>
        /// Pairs of method-relative offset and sequence point; null unless the writer is not dry
        /// and a debug writer exists.
        /// </summary>
        private List<KeyValuePair<int, SymbolSequencePoint>> sequencePoints;

        /// <summary>
        /// Reference to an instruction sequence that couldn't be emitted because it wasn't emitted yet when
        /// it was referenced.
        /// </summary>
        private struct InstructionSequenceReference
        {
            /// <summary>
            /// True when the operand is a single signed byte, false when it is a 32-bit value.
            /// </summary>
            public readonly bool Near;
            /// <summary>
            /// Token of the target sequence, the same value that indexes
            /// estimatedInstructionSequenceAddresses.
            /// </summary>
            public readonly int SequenceToken;
            /// <summary>
            /// Buffer address of the placeholder operand.
            /// </summary>
            public readonly IntPtr OperandAddress;
            /// <summary>
            /// Both callers pass the method-relative offset of the instruction that follows the
            /// branch or the whole switch, which is the base CIL measures displacements from.
            /// </summary>
            public readonly int InstructionOffset;
            public readonly OpCodeNumber OpCode;

            /// <summary>
            /// Initializes a new <see cref="InstructionSequenceReference"/>.
            /// </summary>
            /// <param name="operandAddress">Address of the operand where the instruction should be emitted.</param>
            /// <param name="instructionEndOffset">Offset at the end of the instruction.</param>
            /// <param name="sequenceToken">Token of the referred instruction sequence.</param>
            /// <param name="near">Indicates whether a near or a far jump must be emitted.</param>
            public InstructionSequenceReference(IntPtr operandAddress, int instructionOffset, int sequenceToken, bool near, OpCodeNumber opCode)
            {
                this.OperandAddress = operandAddress;
                this.InstructionOffset = instructionOffset;
                this.Near = near;
                this.SequenceToken = sequenceToken;
                this.OpCode = opCode;
            }

            public override string ToString()
            {
                // Debugging display, with the offset shown as four hex digits.
                return string.Format(@"InstructionSequenceReference From={0:x4}, INstruction={1}", this.InstructionOffset, this.OpCode);
            }
        }

        /// <summary>
        /// Initializes a new <see cref="InstructionWriter"/>.
        /// </summary>
        /// <param name="methodDef">The method being written.</param>
        /// <param name="moduleWriter">The module <see cref="ModuleWriter"/>, used to write metadata tokens.</param>
        /// <param name="bufferWriter">The buffer where instructions are written.</param>
        /// <param name="dry">Celear if the method should not be actually written.</param>
        /// <param name="estimatedInstructionSequenceAddresses">Estimated offsets of <see cref="InstructionSequence"/> (can be <b>null</b>).</param>
        /// <param name="newLocalVariableOrdinals">Ordinals of local variables after optimization.</param>
        public BinaryInstructionWriter(MethodDefDeclaration methodDef, ModuleWriter moduleWriter,
            BufferWriter bufferWriter, bool dry, int[] estimatedInstructionSequenceAddresses, 
            int[] newLocalVariableOrdinals) : base(methodDef.MethodBody)
        {
            this.method = methodDef;
            this.moduleWriter = moduleWriter;
            this.writer = bufferWriter;
            this.isStatic = methodDef.IsStatic;
            // Taken from the buffer as it stands on construction, so method-relative offset 0 is
            // where this body starts.
            this.initialOffset = bufferWriter.Offset;
            this.estimatedInstructionSequenceAddresses = estimatedInstructionSequenceAddresses;
            this.newLocalVariableOrdinals = newLocalVariableOrdinals;

            if (!dry)
            {
                // The dictionnary containing instruction sequence references should be initialized only once the binary 
                // image is writable (i.e. the method is not a dry one). Otherwise debug and release images won't be
                // binary equal if PDB generation fails (which can happen).
                this.instructionSequenceReferences = new List<InstructionSequenceReference>();

                // Without a debug writer the list stays null and EmitSymbolSequencePoint does
                // nothing.
                if (this.moduleWriter.DebugWriter != null)
                    this.sequencePoints = new List<KeyValuePair<int, SymbolSequencePoint>>();
            }
        }

        /// <summary>
        /// Emits an operation code as a series of 1 to 2 bytes.
        /// </summary>
        private void EmitOpCode(OpCodeNumber opCode)
        {
            // Opcodes with a nonzero high byte are two-byte opcodes and are written high byte
            // first: 0xFE01 gives 0xFE then 0x01, while a value below 0x100 gives a single byte.
            if ((((ushort)opCode) & 0xFF00) != 0)
                this.writer.WriteByte((byte)(((ushort)opCode) >> 8));

            this.writer.WriteByte((byte)(((ushort)opCode) & 0xFF));
        }

        /// <summary>
        /// Emits an instruction with an 8/32-bit operand, by selecting either
        /// the 8-bit or the 32-bit instruction depending on the value of the operand.
        /// </summary>
        private void EmitOpCode8Or32(OpCodeNumber shortOpCode, OpCodeNumber longOpCode, int operand)
        {
            // Use 8-bit argument if possible.
            if (operand <= 127 && operand >= -128)
            {
                // Operands from -128 to 127 take the short form with a one-byte operand, so 100
                // costs 2 bytes in all; 200 falls through to the long form with a 4-byte operand.
                this.EmitOpCode(shortOpCode);
                this.writer.WriteSByte((sbyte)operand);
            }
            else
            {
                this.EmitOpCode(longOpCode);
                this.writer.WriteInt32(operand);
            }
        }

        /// <summary>
        /// Emits an instruction with an 8/16-bit operand, by selecting either
        /// the 8-bit or the 16-bit instruction depending on the value of the operand.
        /// </summary>
        private void EmitOpCode8Or16(OpCodeNumber shortOpCode, OpCodeNumber longOpCode, short operand)
        {
            // Use 8-bit argument if possible.
            if (operand <= 127 && operand >= -128)
            {
                this.EmitOpCode(shortOpCode);
                this.writer.WriteSByte((sbyte)operand);
            }
            else
            {
                // Outside the signed byte range, for example 300, the long opcode with a 16-bit
                // operand is used.
                this.EmitOpCode(longOpCode);
                this.writer.WriteInt16(operand);
            }
        }

        /// <summary>
        /// Emits an instruction prefix.
        /// </summary>
        /// <param name="prefix"></param>
        public override void EmitPrefix(InstructionPrefixes prefix)
        {
            // Prefixes are always emitted in this fixed order: readonly, tail, volatile, then
            // unaligned.
            if ((prefix & InstructionPrefixes.ReadOnly) != 0)
            {
                this.EmitOpCode(OpCodeNumber.Readonly);
            }
            if ((prefix & InstructionPrefixes.Tail) != 0)
            {
                this.EmitOpCode(OpCodeNumber.Tail);
            }
            if ((prefix & InstructionPrefixes.Volatile) != 0)
            {
                this.EmitOpCode(OpCodeNumber.Volatile);
            }
            if ((prefix & InstructionPrefixes.Unaligned4) != 0)
            {
                this.EmitOpCode(OpCodeNumber.Unaligned);
                // Unaligned4 is used as a mask here: the masked value selects the alignment byte
                // 1, 2 or 4, and any other combination throws.
                switch (prefix & InstructionPrefixes.Unaligned4)
                {
                    case InstructionPrefixes.Unaligned1:
                        this.writer.WriteByte(1);
                        break;

                    case InstructionPrefixes.Unaligned2:
                        this.writer.WriteByte(2);
                        break;

                    case InstructionPrefixes.Unaligned4:
                        this.writer.WriteByte(4);
                        break;

                    default:
                        throw ExceptionHelper.CreateInvalidEnumerationValueException(prefix, "prefix");
                }
            }
        }

        /// <summary>
        /// Emits an instruction with a metadata token.
        /// </summary>
        private unsafe void EmitOpCodeMetadataToken(OpCodeNumber opCode, MetadataDeclaration declaration)
        {
            // In case of open-type method references (e.g. ldsfld !0 Foo/Bar`1!0/D`1::Foo), 
            // translates generic type parameters!
            if (declaration.GetTokenType() == TokenType.GenericParam)
            {
                // A generic parameter operand is replaced by the type the module cache holds for
                // the same ordinal and kind, so a type token is emitted instead.
                GenericParameterDeclaration genericParameter = (GenericParameterDeclaration) declaration;
                declaration = (MetadataDeclaration) this.method.Module.GetType(this.method.Module.Cache.GetGenericParameter(genericParameter.Ordinal, genericParameter.Kind));
            }

            this.EmitOpCode(opCode);
            // Four bytes are reserved for the token, and their address is passed to the module
            // writer, which stores the mapped token there.
            this.moduleWriter.SetMappedMetadataToken(declaration, (UInt32*)this.writer.Move(4));
        }


        public override void EmitPrefixType(OpCodeNumber prefix, ITypeSignature type)
        {
            // The type operand is resolved to a declaration of the method's module before its
            // token is written.
            this.EmitOpCodeMetadataToken(prefix, (MetadataDeclaration) this.method.Module.GetType(type));
        }

        public override void EmitInstruction(OpCodeNumber code)
        {
            // With remapped locals the macro forms are expanded, so their hard-coded ordinal 0 to
            // 3 can be translated; EmitInstructionLocalVariableImpl then picks the shortest form
            // for the new ordinal.
            if (this.newLocalVariableOrdinals != null)
            {
                switch (code)
                {
                    case OpCodeNumber.Ldloc_0:
                        this.EmitInstructionLocalVariableImpl(OpCodeNumber.Ldloc, 0);
                        return;
                    case OpCodeNumber.Ldloc_1:
                        this.EmitInstructionLocalVariableImpl(OpCodeNumber.Ldloc, 1);
                        return;
                    case OpCodeNumber.Ldloc_2:
                        this.EmitInstructionLocalVariableImpl(OpCodeNumber.Ldloc, 2);
                        return;
                    case OpCodeNumber.Ldloc_3:
                        this.EmitInstructionLocalVariableImpl(OpCodeNumber.Ldloc, 3);
                        return;
                    case OpCodeNumber.Stloc_0:
                        this.EmitInstructionLocalVariableImpl(OpCodeNumber.Stloc, 0);
                        return;
                    case OpCodeNumber.Stloc_1:
                        this.EmitInstructionLocalVariableImpl(OpCodeNumber.Stloc, 1);
                        return;
                    case OpCodeNumber.Stloc_2:
                        this.EmitInstructionLocalVariableImpl(OpCodeNumber.Stloc, 2);
                        return;
                    case OpCodeNumber.Stloc_3:
                        this.EmitInstructionLocalVariableImpl(OpCodeNumber.Stloc, 3);
                        return;
                }

            }
            // Any other opcode, or every opcode when no remapping is set, is written as is with no
            // operand.
            this.EmitOpCode(code);
        }

        public override void EmitInstructionField(OpCodeNumber code, IField field)
        {
            this.EmitOpCodeMetadataToken(code, (MetadataDeclaration) field);
        }

        public override void EmitInstructionByte(OpCodeNumber code, byte operand)
        {
            this.EmitOpCode(code);
            this.writer.WriteByte(operand);
        }

        public override void EmitInstructionInt64(OpCodeNumber code, long operand)
        {
            this.EmitOpCode(code);
            this.writer.WriteInt64(operand);
        }

        public override void EmitInstructionInt32(OpCodeNumber code, int operand)
        {
            switch (code)
            {
                case OpCodeNumber.Ldc_I4_S:
                case OpCodeNumber.Ldc_I4:
                    // Constants -1 to 7 use the operand-free macro opcodes: 5 gives ldc.i4.5 in
                    // one byte, 100 gives ldc.i4.s plus one byte, and 1000 gives ldc.i4 plus four
                    // bytes.
                    switch (operand)
                    {
                        case -1: this.EmitOpCode(OpCodeNumber.Ldc_I4_M1); break;
                        case 0: this.EmitOpCode(OpCodeNumber.Ldc_I4_0); break;
                        case 1: this.EmitOpCode(OpCodeNumber.Ldc_I4_1); break;
                        case 2: this.EmitOpCode(OpCodeNumber.Ldc_I4_2); break;
                        case 3: this.EmitOpCode(OpCodeNumber.Ldc_I4_3); break;
                        case 4: this.EmitOpCode(OpCodeNumber.Ldc_I4_4); break;
                        case 5: this.EmitOpCode(OpCodeNumber.Ldc_I4_5); break;
                        case 6: this.EmitOpCode(OpCodeNumber.Ldc_I4_6); break;
                        case 7: this.EmitOpCode(OpCodeNumber.Ldc_I4_7); break;
                        default:
                            this.EmitOpCode8Or32(OpCodeNumber.Ldc_I4_S, OpCodeNumber.Ldc_I4, operand);
                            break;
                    }
                    break;
                default:
                    // Other opcodes keep the given opcode and always get a 4-byte operand.
                    this.EmitOpCode(code);
                    this.writer.WriteInt32(operand);
                    break;
            }
        }

        public override void EmitInstructionInt16(OpCodeNumber code, short operand)
        {
            this.EmitOpCode(code);
            this.writer.WriteInt16(operand);
        }

        public override void EmitInstructionSingle(OpCodeNumber code, float operand)
        {
            this.EmitOpCode(code);
            this.writer.WriteSingle(operand);
        }

        public override void EmitInstructionDouble(OpCodeNumber code, double operand)
        {
            this.EmitOpCode(code);
            this.writer.WriteDouble(operand);
        }

        public override void EmitInstructionString(OpCodeNumber code, LiteralString operand)
        {
            this.EmitOpCode(code);
            // The user-string heap index is combined with the user-string token type 0x70 in the
            // high byte to form the metadata token.
            this.writer.WriteUInt32(this.moduleWriter.PeWriter.MetadataWriter.GetUserStringToken(operand) |
                0x70000000u);
        }

        public override void EmitInstructionMethod(OpCodeNumber code, IMethod method)
        {
            this.EmitOpCodeMetadataToken(code, (MetadataDeclaration) method);
        }

        public override void EmitSwitchInstruction(InstructionSequence[] switchTargets)
        {
            // Reserves room for the opcode, the 4-byte target count and one 4-byte target per
            // entry.
            writer.Reserve(6 + 4*switchTargets.Length);
            this.EmitOpCode(OpCodeNumber.Switch);
            this.writer.WriteUInt32((UInt32)switchTargets.Length); // Number of instruction sequences

            // Note that all instructions are far in a switch.
            int offset = writer.Offset - this.initialOffset + switchTargets.Length*4;

            // Every target is measured from the end of the whole switch: with 3 targets and the
            // count ending at method offset 10, the base is 10 + 3*4 = 22.
            foreach (InstructionSequence instructionSequence in switchTargets)
                this.EmitBranchTarget(offset, instructionSequence, false, OpCodeNumber.Switch);
        }

        private unsafe void EmitBranchTarget(int nextInstructionOffset, InstructionSequence instructionSequence, bool near, OpCodeNumber opCode)
        {
            // Checks that 4 bytes fit in the current segment before taking the operand's address,
            // even for a one-byte operand.
            writer.AssertInCurrentSegment(4);
            byte* address = (byte*)writer.GetAddress(4);

            // Placeholders are written at once: -128 for a one-byte operand, Int32.MinValue for a
            // four-byte one.
            if (near)
                this.writer.WriteSByte(-128);
            else
                this.writer.WriteInt32(Int32.MinValue);

            // In dry mode the list is null, so only the size of the placeholder affects the
            // output.
            if (this.instructionSequenceReferences != null)
                this.instructionSequenceReferences.Add(
                    new InstructionSequenceReference((IntPtr)address, nextInstructionOffset, instructionSequence.Token, near, opCode));
        }

        /// <summary>
        /// Emits an instruction whose operand is a type.
        /// </summary>
        public override void EmitInstructionType(OpCodeNumber code, ITypeSignature type)
        {
            MetadataDeclaration token;
            TypeSignature typeSpec = type as TypeSignature;
            // Type signatures are looked up among the module's TypeSpecs, and other types are used
            // directly as declarations.
            if (typeSpec != null)
                token = this.MethodBody.Module.TypeSpecs.GetBySignature(typeSpec, true);
            else
                token = (MetadataDeclaration) type;

            this.EmitOpCodeMetadataToken(code, token);
        }

        public override void EmitInstructionParameter(OpCodeNumber code, ParameterDeclaration parameter)
        {
            // Instance methods shift every parameter by one because argument 0 is this, so
            // parameter ordinal 2 of an instance method becomes argument 3 and is emitted as
            // ldarg.3.
            int ordinal = (short)parameter.Ordinal + (this.isStatic ? 0 : 1);
            switch (code)
            {
                case OpCodeNumber.Ldarg_S:
                case OpCodeNumber.Ldarg:
                    switch (ordinal)
                    {
                        case 0: this.EmitOpCode(OpCodeNumber.Ldarg_0); break;
                        case 1: this.EmitOpCode(OpCodeNumber.Ldarg_1); break;
                        case 2: this.EmitOpCode(OpCodeNumber.Ldarg_2); break;
                        case 3: this.EmitOpCode(OpCodeNumber.Ldarg_3); break;
                        default:
                            // Ordinals from 4 up use ldarg.s up to 127 and ldarg with a 16-bit
                            // operand above that.
                            this.EmitOpCode8Or16(OpCodeNumber.Ldarg_S, OpCodeNumber.Ldarg, (short)ordinal);
                            break;
                    }
                    break;

                case OpCodeNumber.Starg_S:
                case OpCodeNumber.Starg:
                    // Starg and Ldarga have no macro forms, only the choice between 8-bit and
                    // 16-bit operands.
                    this.EmitOpCode8Or16(OpCodeNumber.Starg_S, OpCodeNumber.Starg, (short)ordinal);
                    break;

                case OpCodeNumber.Ldarga_S:
                case OpCodeNumber.Ldarga:
                    this.EmitOpCode8Or16(OpCodeNumber.Ldarga_S, OpCodeNumber.Ldarga, (short)ordinal);
                    break;

                default:
                    // Opcodes that do not take an argument operand are rejected.
                    throw ExceptionHelper.Core.CreateArgumentException("code", "IncompatibleOpCode", code);
            }
        }

        private void EmitInstructionLocalVariableImpl(OpCodeNumber code, int ordinal)
        {
            if (this.newLocalVariableOrdinals != null)
            {
                // Translates the original ordinal; a negative mapped value raises an assertion
                // failure.
                ordinal = this.newLocalVariableOrdinals[ordinal];
                if (ordinal < 0) throw new AssertionFailedException("Invalid ordinal.");
            }

            switch (code)
            {
                case OpCodeNumber.Ldloc_S:
                case OpCodeNumber.Ldloc:
                    // Ordinals 0 to 3 map to macro opcodes, so original local 5 remapped to 2 is
                    // written as the single-byte ldloc.2.
                    switch (ordinal)
                    {
                        case 0: this.EmitOpCode(OpCodeNumber.Ldloc_0); break;
                        case 1: this.EmitOpCode(OpCodeNumber.Ldloc_1); break;
                        case 2: this.EmitOpCode(OpCodeNumber.Ldloc_2); break;
                        case 3: this.EmitOpCode(OpCodeNumber.Ldloc_3); break;
                        default:
                            this.EmitOpCode8Or16(OpCodeNumber.Ldloc_S, OpCodeNumber.Ldloc, (short)ordinal);
                            break;
                    }
                    break;

                case OpCodeNumber.Stloc_S:
                case OpCodeNumber.Stloc:
                    switch (ordinal)
                    {
                        case 0: this.EmitOpCode(OpCodeNumber.Stloc_0); break;
                        case 1: this.EmitOpCode(OpCodeNumber.Stloc_1); break;
                        case 2: this.EmitOpCode(OpCodeNumber.Stloc_2); break;
                        case 3: this.EmitOpCode(OpCodeNumber.Stloc_3); break;
                        default:
                            this.EmitOpCode8Or16(OpCodeNumber.Stloc_S, OpCodeNumber.Stloc, (short)ordinal);
                            break;
                    }
                    break;

                case OpCodeNumber.Ldloca_S:
                case OpCodeNumber.Ldloca:
                    // Ldloca has no macro forms.
                    this.EmitOpCode8Or16(OpCodeNumber.Ldloca_S, OpCodeNumber.Ldloca, (short)ordinal);
                    break;

                default:
                    throw ExceptionHelper.Core.CreateArgumentException("code", "IncompatibleOpCode", code);
            }
        }

        public override void EmitInstructionLocalVariable(OpCodeNumber code, LocalVariableSymbol localVariableSymbol)
        {
            // Passes the local's original ordinal; any remapping happens in
            // EmitInstructionLocalVariableImpl.
            int ordinal = localVariableSymbol.LocalVariable.Ordinal;
            this.EmitInstructionLocalVariableImpl(code, ordinal);
        }

        public override void EmitInstructionSignature(OpCodeNumber code, StandaloneSignatureDeclaration signature)
        {
            this.EmitOpCodeMetadataToken(code, signature);
        }

        public override void EmitBranchingInstruction(OpCodeNumber code, InstructionSequence sequence)
        {
            // Find up to which opCode the op-code can be attempted to emit as a short branch.
            OpCodeNumber shortOpCode;
            OpCodeNumber longOpCode;
            // Gets the short and long opcodes for the branch named by code.
            FindBranchingOpCode(code, out shortOpCode, out longOpCode);

            bool near;

            if (this.estimatedInstructionSequenceAddresses != null)
            {
                // The estimate assumes the short form, which is one opcode byte plus one operand
                // byte.
                int nextInstructionOffset = this.writer.Offset + 2 - this.initialOffset; // The jump instruction is 2 bytes long.
                // Displacement from the end of the assumed short branch to the estimated target.
                // Only -125 to 127 chooses the short form: a branch at method offset 40 to a
                // target estimated at 150 gives 150 - 42 = 108, so short, while a target at 200
                // gives 158, so long.
                int jumpOffset = this.estimatedInstructionSequenceAddresses[(int) sequence.Token] - nextInstructionOffset;

                // Choose the short branch if we have an estimation and the offset fits in a signed byte.
                // Don't rely on the address range object alone because that one could be that of an 
                // unoptimized method body.

                near = jumpOffset <= SByte.MaxValue && jumpOffset >= SByte.MinValue + 3;
            }
            else
            {
                // Without estimates the target distance is unknown, so the long form is always
                // used.
                near = false;
            }

            // Reserves enough room for the opcode and a 4-byte operand.
            this.writer.Reserve(6);

            OpCodeNumber opCode = near ? shortOpCode : longOpCode;
            this.EmitOpCode(opCode);

            // Method-relative offset just past the operand, 1 byte for near and 4 for far, which
            // CIL uses as the base of the branch displacement.
            int nextInstructionOffset2 = this.writer.Offset - this.initialOffset + (near ? 1 : 4);
            this.EmitBranchTarget(nextInstructionOffset2, sequence, near, opCode);
        }

        public override void EmitSymbolSequencePoint(SymbolSequencePoint sequencePoint)
        {
            // The list is null when the writer is dry or there is no debug writer, and then the
            // point is dropped.
            if (this.sequencePoints != null)
            {
                // Keyed by the current method-relative offset, which is where the next instruction
                // will start.
                this.sequencePoints.Add(new KeyValuePair<int, SymbolSequencePoint>(
                                            this.writer.Offset - this.initialOffset, sequencePoint));
            }
        }

        internal bool HasSymbolSequencePoints()
        {
            // Lets callers skip symbol output when no points were collected.
            return this.sequencePoints != null && this.sequencePoints.Count > 0;
        }

        internal void WriteSymbolSequencePoints()
        {
            // Passes the list to the module's debug writer as it stands; when
            // HasSymbolSequencePoints is true, both the list and the debug writer exist.
            moduleWriter.DebugWriter.DefineSequencePoints(sequencePoints);
        }
    }
}
