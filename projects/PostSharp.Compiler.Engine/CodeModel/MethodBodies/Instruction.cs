/*
 * Represents one IL instruction, made either by Decode from a method body's original IL bytes or
 * by writers through Create, and written back to a BaseInstructionWriter by Write. A decoded
 * instruction keeps raw integers in number and real, plus a token or nothing in operand and
 * prefixType. Its accessors then resolve tokens and branch targets through the method body on
 * first use and cache the result in operand. Resolve forces every such resolution and clears
 * offsetAfter, so the instruction no longer depends on where it sat in the original IL. Clone
 * gives a copy a new reader, which supplies local variable symbols when the copy is written.
 */
using System;
using System.Reflection.Emit;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// One IL instruction with its prefixes, operand and symbol sequence point. Instructions decoded from the
    /// original IL keep their raw operands (local and argument ordinals, relative branch offsets, metadata tokens)
    /// and resolve tokens and branch targets on demand.
    /// </summary>
    public sealed partial class Instruction
    {
        /// <summary>
        /// Sentinel for offsetAfter: the instruction came from Create or has been resolved, so
        /// branch and switch targets are not computed from original offsets.
        /// </summary>
        private const int noOffset = -1;

        private MethodBodyDeclaration methodBody;
        /// <summary>
        /// Holds integer operands, variable ordinals, relative branch offsets, the switch target
        /// count, or the raw token value while unresolvedToken is set.
        /// </summary>
        private long number;
        /// <summary>
        /// Float operands are kept widened to double; SingleOperand narrows them back, which is
        /// exact for values decoded from a 4-byte float.
        /// </summary>
        private double real;
        /// <summary>
        /// One slot for every resolved or written operand: declaration, LiteralString, branch
        /// target, switch target array, parameter or local variable symbol.
        /// </summary>
        private object operand;
        /// <summary>
        /// True only for decoded instructions with a token operand, until GetResolvedOperand
        /// replaces the token with the resolved object.
        /// </summary>
        private bool unresolvedToken;
        /// <summary>
        /// Either a MetadataToken from decoding, still unresolved, or the type signature given by a
        /// writer or cached after resolution.
        /// </summary>
        private object prefixType;
        /// <summary>
        /// Offset of the byte just past the instruction in the original IL; relative branch and
        /// switch offsets are added to it.
        /// </summary>
        private int offsetAfter = noOffset;

        /// <summary>
        /// Operand fields stay at their defaults here; Create and Decode fill them through object
        /// initializers.
        /// </summary>
        internal Instruction( MethodBodyDeclaration methodBody, OpCodeNumber opCodeNumber )
        {
            this.methodBody = methodBody;
            this.OpCodeNumber = opCodeNumber;
        }

        public MethodBodyDeclaration MethodBody => this.methodBody;

        /// <summary>The reader that returned this instruction (it gives the scope of local variables).</summary>
        internal InstructionReader Reader { get; set; }

        public OpCodeNumber OpCodeNumber { get; private set; }

        public OpCodeInfo OpCodeInfo => OpCodeMap.GetOpCodeInfo( this.OpCodeNumber );

        public OperandType OperandType => OpCodeMap.GetOperandType( this.OpCodeNumber );

        public InstructionPrefixes Prefixes { get; private set; }

        /// <summary>The type operand of the <c>constrained.</c> prefix.</summary>
        public ITypeSignature PrefixTypeOperand
        {
            get
            {
                // The resolved type replaces the token, so the method body resolves it only once.
                if ( this.prefixType is MetadataToken token )
                    this.prefixType = this.methodBody.ResolveToken( token );
                return (ITypeSignature) this.prefixType;
            }
        }

        public SymbolSequencePoint SymbolSequencePoint { get; internal set; }

        /// <summary>
        /// Gets the symbol sequence point of the instruction or, when it has none, the last one before it (in the
        /// original IL, or in what the writer wrote before it into its sequence).
        /// </summary>
        public SymbolSequencePoint LastSymbolSequencePoint => this.SymbolSequencePoint ?? this.PrecedingSymbolSequencePoint;

        internal SymbolSequencePoint PrecedingSymbolSequencePoint { get; set; }

        internal bool IsAsyncYieldPoint { get; set; }

        internal bool IsAsyncResumePoint { get; set; }

        #region Operands

        /// <summary>
        /// For decoded short operands, number holds the unsigned byte: ldc.i4.s with byte 0xFF
        /// gives 255 here and through Int32Operand, while GetInt32Value sign-extends it to -1.
        /// </summary>
        public byte ByteOperand => (byte) this.number;

        public short Int16Operand => (short) this.number;

        public int Int32Operand => (int) this.number;

        public long Int64Operand => this.number;

        public float SingleOperand => (float) this.real;

        public double DoubleOperand => this.real;

        /// <summary>The operand as an object: declaration, string, branch target or number.</summary>
        public object Operand
        {
            get
            {
                switch ( this.OperandType )
                {
                    case OperandType.InlineNone:
                        return null;
                    case OperandType.ShortInlineR:
                    case OperandType.InlineR:
                        // Both float kinds come back as a boxed double.
                        return this.real;
                    case OperandType.InlineBrTarget:
                    case OperandType.ShortInlineBrTarget:
                        return this.BranchTargetOperand;
                    case OperandType.InlineSwitch:
                        return this.GetSwitchTargetsOperand();
                    case OperandType.ShortInlineVar:
                    case OperandType.InlineVar:
                        // A variable written with a parameter or local symbol returns that object;
                        // a decoded one returns its ordinal as a boxed long.
                        return this.operand ?? this.number;
                    case OperandType.InlineI:
                    case OperandType.ShortInlineI:
                    case OperandType.InlineI8:
                        // Every integer kind returns the boxed long, whatever the operand width.
                        return this.number;
                    default:
                        // Tokens, strings and signatures go through lazy resolution.
                        return this.GetResolvedOperand();
                }
            }
        }

        private object GetResolvedOperand()
        {
            // Only a decoded token operand takes this branch, and only once: the token is rebuilt
            // from number, resolved, cached in operand, and the flag is cleared. A writer-made
            // instruction returns its operand unchanged.
            if ( this.unresolvedToken )
            {
                MetadataToken token = new MetadataToken( (uint) this.number );
                // A string operand comes from the user-string heap and is wrapped in a
                // LiteralString; every other token goes through ResolveToken.
                this.operand = this.OperandType == OperandType.InlineString
                    ? new LiteralString( this.methodBody.ResolveUserString( token ) )
                    : this.methodBody.ResolveToken( token );
                this.unresolvedToken = false;
            }

            return this.operand;
        }

        /// <summary>
        /// These as-casts give null when the operand is of another kind.
        /// </summary>
        public IMethod MethodOperand => this.GetResolvedOperand() as IMethod;

        public IField FieldOperand => this.GetResolvedOperand() as IField;

        public ITypeSignature TypeOperand => this.GetResolvedOperand() as ITypeSignature;

        public LiteralString StringOperand => this.GetResolvedOperand() is LiteralString s ? s : default;

        public StandaloneSignatureDeclaration SignatureOperand => this.GetResolvedOperand() as StandaloneSignatureDeclaration;

        /// <summary>The parameter operand of an instruction written with a <see cref="ParameterDeclaration"/>.</summary>
        public ParameterDeclaration ParameterOperand => this.operand as ParameterDeclaration;

        /// <summary>The local variable operand of an instruction written with a <see cref="LocalVariableSymbol"/>.</summary>
        public LocalVariableSymbol LocalVariableSymbolOperand => this.operand as LocalVariableSymbol;

        public InstructionSequence BranchTargetOperand
        {
            get
            {
                // Only a decoded branch has a null operand and a set offsetAfter. For example,
                // br.s at offset 10 has offsetAfter 12; with operand byte 0x05 it targets offset
                // 17, and with -2 it targets 10. The sequence found is cached in operand.
                if ( this.operand == null && this.offsetAfter != noOffset )
                    this.operand = this.methodBody.GetOriginalInstructionSequence( this.offsetAfter + (int) this.number );
                return (InstructionSequence) this.operand;
            }
        }

        /// <summary>The relative offsets of the targets of an original <c>switch</c>.</summary>
        public int[] UnresolvedSwitchTargetsOperand { get; private set; }

        public InstructionSequence[] GetSwitchTargetsOperand()
        {
            // Switch offsets are relative to the end of the whole target table. A switch at offset
            // 0 with two targets ends at 13 (1 opcode, 4 count, 8 table bytes), so relative
            // targets 0 and 7 give 13 and 20.
            if ( this.operand == null && this.UnresolvedSwitchTargetsOperand != null )
            {
                InstructionSequence[] targets = new InstructionSequence[this.UnresolvedSwitchTargetsOperand.Length];
                for ( int i = 0; i < targets.Length; i++ )
                    targets[i] = this.methodBody.GetOriginalInstructionSequence( this.offsetAfter + this.UnresolvedSwitchTargetsOperand[i] );
                this.operand = targets;
            }

            return (InstructionSequence[]) this.operand;
        }

        /// <summary>
        /// The long opcode and the operand of a local, argument or <c>ldc.i4</c> instruction in any of its forms
        /// (<c>ldloc.2</c> and <c>ldloc.s 2</c> both give <c>ldloc</c>, 2).
        /// </summary>
        public UncompressedInstructionInt32 GetUncompressedInstructionInt32()
        {
            // Maps a short or implied-operand opcode to its long form; IsNull means the opcode has
            // no such mapping, so it keeps its own opcode and operand.
            UncompressedOpCode uncompressed = OpCodeMap.GetUncompressedOpCode( this.OpCodeNumber );
            if ( uncompressed.IsNull )
                return new UncompressedInstructionInt32( this.OpCodeNumber, this.GetInt32Value() );

            // HasOperand means the opcode itself implies the value (ldloc.2 gives 2); otherwise
            // the short form's operand is widened, as for ldloc.s.
            return new UncompressedInstructionInt32( uncompressed.OpCodeNumber, uncompressed.HasOperand ? uncompressed.Operand : this.GetInt32Value() );
        }

        private int GetInt32Value()
        {
            switch ( this.OperandType )
            {
                case OperandType.ShortInlineI:
                    // Only ldc.i4.s sign-extends its byte; other short integer operands stay
                    // unsigned, so ldarg.s with byte 200 gives 200.
                    return this.OpCodeNumber == OpCodeNumber.Ldc_I4_S ? (sbyte) this.number : (byte) this.number;
                case OperandType.ShortInlineVar:
                    return (byte) this.number;
                case OperandType.InlineVar:
                    // Long variable ordinals are unsigned 16-bit values.
                    return (ushort) this.number;
                default:
                    return (int) this.number;
            }
        }

        #endregion

        #region Construction by writers

        /// <summary>
        /// Writers supply operand values directly, so unresolvedToken stays false and offsetAfter
        /// stays noOffset, and accessors return operand as given.
        /// </summary>
        internal static Instruction Create( MethodBodyDeclaration methodBody, OpCodeNumber opCodeNumber, InstructionPrefixes prefixes,
                                            ITypeSignature prefixType, long number = 0, double real = 0, object operand = null )
        {
            return new Instruction( methodBody, opCodeNumber )
            {
                Prefixes = prefixes, prefixType = prefixType, number = number, real = real, operand = operand
            };
        }

        internal Instruction Clone( InstructionReader reader )
        {
            // A shallow copy that shares operand objects and whatever resolution was cached at
            // cloning time; only Reader changes, so the copy looks up local variables in the new
            // reader's scope.
            Instruction clone = (Instruction) this.MemberwiseClone();
            clone.Reader = reader;
            return clone;
        }

        #endregion

        #region Decoding

        /// <summary>
        /// Decodes the instruction (with its prefixes) at an offset of the original IL of a method body.
        /// </summary>
        internal static Instruction Decode( MethodBodyDeclaration methodBody, ref int offset )
        {
            // offset is passed by reference and ends past prefixes, opcode and operand, so the
            // caller can decode the next instruction from it.
            byte[] il = methodBody.OriginalInstructions;
            // Kept at the first prefix, so symbols are applied by the offset where the whole
            // instruction starts.
            int startOffset = offset;
            InstructionPrefixes prefixes = InstructionPrefixes.None;
            object prefixType = null;

            // Each prefix is consumed and the loop continues; the first non-prefix opcode ends it
            // with a return.
            while ( true )
            {
                OpCodeNumber opCodeNumber = ReadOpCode( il, ref offset );

                switch ( opCodeNumber )
                {
                    case OpCodeNumber.Unaligned:
                        byte alignment = il[offset++];
                        // Alignment byte 1 or 2 selects that flag; any other value selects
                        // Unaligned4.
                        prefixes |= alignment == 1 ? InstructionPrefixes.Unaligned1 : alignment == 2 ? InstructionPrefixes.Unaligned2 : InstructionPrefixes.Unaligned4;
                        continue;
                    case OpCodeNumber.Volatile:
                        prefixes |= InstructionPrefixes.Volatile;
                        continue;
                    case OpCodeNumber.Tail:
                        prefixes |= InstructionPrefixes.Tail;
                        continue;
                    case OpCodeNumber.Readonly:
                        prefixes |= InstructionPrefixes.ReadOnly;
                        continue;
                    case OpCodeNumber.Constrained:
                        prefixes |= InstructionPrefixes.Constrained;
                        // The constrained type is kept as a token and resolved later by
                        // PrefixTypeOperand.
                        prefixType = new MetadataToken( BitConverter.ToUInt32( il, offset ) );
                        offset += 4;
                        continue;
                }

                OpCode? opCode = OpCodeMap.GetOpCode( opCodeNumber );
                if ( opCode == null )
                    throw new BadImageFormatException( string.Format( "Invalid opcode 0x{0:x} at offset 0x{1:x} of the method body.", (int) opCodeNumber, offset ) );

                Instruction instruction = new Instruction( methodBody, opCodeNumber ) { Prefixes = prefixes, prefixType = prefixType };
                // Symbols are applied as soon as the instruction exists, before its operand is
                // read.
                methodBody.ApplyOriginalSymbols( instruction, startOffset );

                switch ( opCode.Value.OperandType )
                {
                    case OperandType.InlineNone:
                        break;

                    case OperandType.ShortInlineBrTarget:
                        // The short branch offset is read as signed, because a branch may jump
                        // backwards.
                        instruction.number = (sbyte) il[offset];
                        offset += 1;
                        // Branch offsets count from the end of the operand, so offsetAfter is
                        // taken after the operand bytes.
                        instruction.offsetAfter = offset;
                        break;

                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        // The raw byte is stored unsigned; signedness is decided later by
                        // GetInt32Value and Write.
                        instruction.number = il[offset];
                        offset += 1;
                        break;

                    case OperandType.InlineVar:
                        instruction.number = BitConverter.ToUInt16( il, offset );
                        offset += 2;
                        break;

                    case OperandType.InlineBrTarget:
                        instruction.number = BitConverter.ToInt32( il, offset );
                        offset += 4;
                        instruction.offsetAfter = offset;
                        break;

                    case OperandType.InlineI:
                        instruction.number = BitConverter.ToInt32( il, offset );
                        offset += 4;
                        break;

                    case OperandType.InlineI8:
                        instruction.number = BitConverter.ToInt64( il, offset );
                        offset += 8;
                        break;

                    case OperandType.ShortInlineR:
                        instruction.real = BitConverter.ToSingle( il, offset );
                        offset += 4;
                        break;

                    case OperandType.InlineR:
                        instruction.real = BitConverter.ToDouble( il, offset );
                        offset += 8;
                        break;

                    case OperandType.InlineSwitch:
                        int count = BitConverter.ToInt32( il, offset );
                        offset += 4;
                        int[] targets = new int[count];
                        for ( int i = 0; i < count; i++ )
                        {
                            targets[i] = BitConverter.ToInt32( il, offset );
                            offset += 4;
                        }

                        // The count is also kept in number, besides the length of the target
                        // array.
                        instruction.number = count;
                        instruction.UnresolvedSwitchTargetsOperand = targets;
                        instruction.offsetAfter = offset;
                        break;

                    default:
                        // A metadata token (field, method, type, token, signature or user string).
                        instruction.number = BitConverter.ToUInt32( il, offset );
                        // Marks number as a token, so GetResolvedOperand resolves it on first use.
                        instruction.unresolvedToken = true;
                        offset += 4;
                        break;
                }

                return instruction;
            }
        }

        private static OpCodeNumber ReadOpCode( byte[] il, ref int offset )
        {
            byte b = il[offset++];
            // 0xFE introduces a two-byte opcode, so the second byte is combined below it: bytes FE
            // 01 give 0xFE01.
            return b == 0xFE ? (OpCodeNumber) ( 0xFE00 | il[offset++] ) : (OpCodeNumber) b;
        }

        /// <summary>
        /// Resolves the tokens and branch targets of an original instruction, so that it no longer depends on its
        /// offset in the original IL.
        /// </summary>
        internal Instruction Resolve()
        {
            // Reading each lazy accessor fills the caches, starting with the constrained prefix
            // type.
            if ( this.prefixType is MetadataToken )
                _ = this.PrefixTypeOperand;

            switch ( this.OperandType )
            {
                case OperandType.InlineBrTarget:
                case OperandType.ShortInlineBrTarget:
                    _ = this.BranchTargetOperand;
                    break;
                case OperandType.InlineSwitch:
                    this.GetSwitchTargetsOperand();
                    break;
                default:
                    // For operands that are not tokens this returns operand and changes nothing.
                    this.GetResolvedOperand();
                    break;
            }

            // Once targets are cached in operand, clearing offsetAfter stops any later computation
            // from original offsets.
            this.offsetAfter = noOffset;
            return this;
        }

        #endregion

        /// <summary>
        /// Writes the instruction (sequence point, prefixes, opcode and operand) to an instruction writer.
        /// </summary>
        public void Write( BaseInstructionWriter writer )
        {
            // Sequence point and async markers are emitted before the prefixes, so they mark where
            // the whole instruction starts.
            if ( this.SymbolSequencePoint != null )
                writer.EmitSymbolSequencePoint( this.SymbolSequencePoint );

            if ( this.IsAsyncYieldPoint )
                writer.EmitSymbolAsyncYieldPoint();

            if ( this.IsAsyncResumePoint )
                writer.EmitSymbolAsyncResumePoint();

            // Constrained needs a type operand, so it is left out of the flag set and emitted on
            // its own by EmitPrefixType.
            InstructionPrefixes prefixes = this.Prefixes & ~InstructionPrefixes.Constrained;
            if ( prefixes != InstructionPrefixes.None )
                writer.EmitPrefix( prefixes );

            if ( ( this.Prefixes & InstructionPrefixes.Constrained ) != 0 )
                writer.EmitPrefixType( OpCodeNumber.Constrained, this.PrefixTypeOperand );

            OpCodeNumber code = this.OpCodeNumber;

            switch ( this.OperandType )
            {
                case OperandType.InlineNone:
                    writer.EmitInstruction( code );
                    break;

                case OperandType.ShortInlineI:
                    // ldc.i4.s is written as an Int32 sign-extended from the stored byte, matching
                    // GetInt32Value; other short integers are written as bytes.
                    if ( code == OpCodeNumber.Ldc_I4_S )
                        writer.EmitInstructionInt32( code, (sbyte) this.number );
                    else
                        writer.EmitInstructionByte( code, (byte) this.number );
                    break;

                case OperandType.InlineI:
                    writer.EmitInstructionInt32( code, (int) this.number );
                    break;

                case OperandType.InlineI8:
                    writer.EmitInstructionInt64( code, this.number );
                    break;

                case OperandType.ShortInlineR:
                    writer.EmitInstructionSingle( code, (float) this.real );
                    break;

                case OperandType.InlineR:
                    writer.EmitInstructionDouble( code, this.real );
                    break;

                case OperandType.ShortInlineVar:
                case OperandType.InlineVar:
                    this.WriteVariable( writer, code );
                    break;

                case OperandType.ShortInlineBrTarget:
                case OperandType.InlineBrTarget:
                    writer.EmitBranchingInstruction( code, this.BranchTargetOperand );
                    break;

                case OperandType.InlineSwitch:
                    writer.EmitSwitchInstruction( this.GetSwitchTargetsOperand() );
                    break;

                case OperandType.InlineString:
                    writer.EmitInstructionString( code, this.StringOperand );
                    break;

                case OperandType.InlineSig:
                    writer.EmitInstructionSignature( code, this.SignatureOperand );
                    break;

                default:
                    // InlineField, InlineMethod, InlineType and InlineTok: by the kind of the operand.
                    object resolved = this.GetResolvedOperand();
                    if ( resolved is IMethod method )
                        writer.EmitInstructionMethod( code, method );
                    else if ( resolved is IField field )
                        writer.EmitInstructionField( code, field );
                    else if ( resolved is ITypeSignature type )
                        writer.EmitInstructionType( code, type );
                    else
                        throw new InvalidOperationException( string.Format( "The operand of the {0} instruction is no method, field or type: {1}.", code,
                                                                            resolved?.GetType().Name ?? "null" ) );
                    break;
            }
        }

        private void WriteVariable( BaseInstructionWriter writer, OpCodeNumber code )
        {
            // A parameter or local symbol given by a writer takes precedence over the ordinal in
            // number.
            if ( this.operand is ParameterDeclaration parameter )
            {
                writer.EmitInstructionParameter( code, parameter );
                return;
            }

            if ( this.operand is LocalVariableSymbol symbol )
            {
                writer.EmitInstructionLocalVariable( code, symbol );
                return;
            }

            int ordinal = this.OperandType == OperandType.ShortInlineVar ? (byte) this.number : (ushort) this.number;

            // Separates argument opcodes from local variable opcodes that share these operand
            // types.
            if ( OpCodeMap.IsParameterOperand( code ) )
            {
                MethodDefDeclaration method = this.methodBody.Method;
                // In an instance method argument 0 is this, so ldarg.1 maps to Parameters[0]; in a
                // static method ldarg.1 maps to Parameters[1].
                int parameterIndex = method.IsStatic ? ordinal : ordinal - 1;

                // Negative only for argument 0 of an instance method; that ordinal is written back
                // in the operand's original width.
                if ( parameterIndex < 0 )
                {
                    // The this argument has no parameter declaration.
                    if ( this.OperandType == OperandType.ShortInlineVar )
                        writer.EmitInstructionByte( code, (byte) ordinal );
                    else
                        writer.EmitInstructionInt16( code, (short) ordinal );
                }
                else
                {
                    writer.EmitInstructionParameter( code, method.Parameters[parameterIndex] );
                }
            }
            else
            {
                // With a reader, the local's symbol comes from the reader's scope; without one, a
                // bare symbol is built from the method body's local variable.
                LocalVariableSymbol localSymbol = this.Reader != null
                    ? this.Reader.GetLocalVariableSymbol( ordinal, true )
                    : new LocalVariableSymbol( this.methodBody.GetLocalVariable( ordinal ), null );
                writer.EmitInstructionLocalVariable( code, localSymbol );
            }
        }

        public override string ToString()
        {
            // Prefixes appear in parentheses before the opcode.
            string prefix = this.Prefixes != InstructionPrefixes.None ? "(" + this.Prefixes + ") " : "";
            switch ( this.OperandType )
            {
                case OperandType.InlineNone:
                    return prefix + this.OpCodeNumber;
                case OperandType.InlineBrTarget:
                case OperandType.ShortInlineBrTarget:
                    return prefix + this.OpCodeNumber + " " + ( this.operand ?? this.number );
                default:
                    // Shows the cached operand when there is one, otherwise the raw number, or the
                    // token itself when it is still unresolved; nothing is resolved here.
                    return prefix + this.OpCodeNumber + " " + ( this.operand ?? ( this.unresolvedToken ? new MetadataToken( (uint) this.number ) : this.number ) );
            }
        }
    }
}
