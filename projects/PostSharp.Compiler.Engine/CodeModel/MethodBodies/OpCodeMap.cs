using System.Reflection;
using System.Reflection.Emit;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Facts about each <see cref="OpCodeNumber"/>, taken once from <see cref="OpCodes"/>: operand type, stack
    /// behaviour, flow control, and the long form of the fixed-slot and short opcodes.
    /// </summary>
    internal static class OpCodeMap
    {
        private static readonly OpCode?[] oneByte = new OpCode?[256];
        private static readonly OpCode?[] twoBytes = new OpCode?[256];

        static OpCodeMap()
        {
            foreach ( FieldInfo field in typeof(OpCodes).GetFields( BindingFlags.Public | BindingFlags.Static ) )
            {
                if ( field.FieldType != typeof(OpCode) )
                    continue;

                OpCode opCode = (OpCode) field.GetValue( null );
                ushort value = (ushort) opCode.Value;

                if ( opCode.Size == 1 )
                    oneByte[value & 0xFF] = opCode;
                else
                    twoBytes[value & 0xFF] = opCode;
            }
        }

        /// <summary>
        /// Gets the <see cref="OpCode"/> of an opcode number, or <c>null</c> if the number is no opcode.
        /// </summary>
        public static OpCode? GetOpCode( OpCodeNumber opCodeNumber )
        {
            ushort value = (ushort) opCodeNumber;
            return ( value & 0xFF00 ) == 0 ? oneByte[value] : ( value & 0xFF00 ) == 0xFE00 ? twoBytes[value & 0xFF] : null;
        }

        public static bool IsValid( OpCodeNumber opCodeNumber ) => GetOpCode( opCodeNumber ) != null;

        public static OpCodeInfo GetOpCodeInfo( OpCodeNumber opCodeNumber ) => new OpCodeInfo( GetOpCode( opCodeNumber ) ?? OpCodes.Nop );

        public static OperandType GetOperandType( OpCodeNumber opCodeNumber ) => ( GetOpCode( opCodeNumber ) ?? OpCodes.Nop ).OperandType;

        /// <summary>
        /// Number of bytes of the operand of an opcode (a switch counts its count only).
        /// </summary>
        public static int GetOperandSize( OperandType operandType )
        {
            switch ( operandType )
            {
                case OperandType.InlineNone:
                    return 0;

                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar:
                    return 1;

                case OperandType.InlineVar:
                    return 2;

                case OperandType.InlineI8:
                case OperandType.InlineR:
                    return 8;

                default:
                    return 4;
            }
        }

        /// <summary>
        /// Whether the variable operand of an opcode is an argument (and not a local variable).
        /// </summary>
        public static bool IsParameterOperand( OpCodeNumber opCodeNumber )
        {
            switch ( opCodeNumber )
            {
                case OpCodeNumber.Ldarg:
                case OpCodeNumber.Ldarga:
                case OpCodeNumber.Starg:
                case OpCodeNumber.Ldarg_S:
                case OpCodeNumber.Ldarga_S:
                case OpCodeNumber.Starg_S:
                case OpCodeNumber.Ldarg_0:
                case OpCodeNumber.Ldarg_1:
                case OpCodeNumber.Ldarg_2:
                case OpCodeNumber.Ldarg_3:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Gets the long form of an opcode: <c>ldloc.1</c> gives <c>ldloc</c> with operand 1, <c>ldloc.s</c> gives
        /// <c>ldloc</c> (operand taken from the instruction), <c>br.s</c> gives <c>br</c>. Opcodes that have no other
        /// form give a null <see cref="UncompressedOpCode"/>.
        /// </summary>
        public static UncompressedOpCode GetUncompressedOpCode( OpCodeNumber opCodeNumber )
        {
            ushort value = (ushort) opCodeNumber;

            if ( value >= (ushort) OpCodeNumber.Ldarg_0 && value <= (ushort) OpCodeNumber.Ldarg_3 )
                return new UncompressedOpCode( OpCodeNumber.Ldarg, true, value - (ushort) OpCodeNumber.Ldarg_0 );
            if ( value >= (ushort) OpCodeNumber.Ldloc_0 && value <= (ushort) OpCodeNumber.Ldloc_3 )
                return new UncompressedOpCode( OpCodeNumber.Ldloc, true, value - (ushort) OpCodeNumber.Ldloc_0 );
            if ( value >= (ushort) OpCodeNumber.Stloc_0 && value <= (ushort) OpCodeNumber.Stloc_3 )
                return new UncompressedOpCode( OpCodeNumber.Stloc, true, value - (ushort) OpCodeNumber.Stloc_0 );
            if ( value >= (ushort) OpCodeNumber.Ldc_I4_M1 && value <= (ushort) OpCodeNumber.Ldc_I4_8 )
                return new UncompressedOpCode( OpCodeNumber.Ldc_I4, true, value - (ushort) OpCodeNumber.Ldc_I4_0 );

            switch ( opCodeNumber )
            {
                case OpCodeNumber.Ldarg_S:
                    return new UncompressedOpCode( OpCodeNumber.Ldarg, false, 0 );
                case OpCodeNumber.Ldarga_S:
                    return new UncompressedOpCode( OpCodeNumber.Ldarga, false, 0 );
                case OpCodeNumber.Starg_S:
                    return new UncompressedOpCode( OpCodeNumber.Starg, false, 0 );
                case OpCodeNumber.Ldloc_S:
                    return new UncompressedOpCode( OpCodeNumber.Ldloc, false, 0 );
                case OpCodeNumber.Ldloca_S:
                    return new UncompressedOpCode( OpCodeNumber.Ldloca, false, 0 );
                case OpCodeNumber.Stloc_S:
                    return new UncompressedOpCode( OpCodeNumber.Stloc, false, 0 );
                case OpCodeNumber.Ldc_I4_S:
                    return new UncompressedOpCode( OpCodeNumber.Ldc_I4, false, 0 );
            }

            OpCodeNumber longBranch = GetLongBranchOpCode( opCodeNumber );
            if ( longBranch != opCodeNumber )
                return new UncompressedOpCode( longBranch, false, 0 );

            return default;
        }

        /// <summary>
        /// Gets the long form of a short branch opcode (<c>br.s</c> → <c>br</c>); other opcodes are returned as they are.
        /// </summary>
        public static OpCodeNumber GetLongBranchOpCode( OpCodeNumber opCodeNumber )
        {
            if ( opCodeNumber >= OpCodeNumber.Br_S && opCodeNumber <= OpCodeNumber.Blt_Un_S )
                return (OpCodeNumber) ( (ushort) opCodeNumber + ( (ushort) OpCodeNumber.Br - (ushort) OpCodeNumber.Br_S ) );
            if ( opCodeNumber == OpCodeNumber.Leave_S )
                return OpCodeNumber.Leave;
            return opCodeNumber;
        }

        /// <summary>
        /// Gets the short form of a branch opcode (<c>br</c> → <c>br.s</c>); other opcodes are returned as they are.
        /// </summary>
        public static OpCodeNumber GetShortBranchOpCode( OpCodeNumber opCodeNumber )
        {
            if ( opCodeNumber >= OpCodeNumber.Br && opCodeNumber <= OpCodeNumber.Blt_Un )
                return (OpCodeNumber) ( (ushort) opCodeNumber - ( (ushort) OpCodeNumber.Br - (ushort) OpCodeNumber.Br_S ) );
            if ( opCodeNumber == OpCodeNumber.Leave )
                return OpCodeNumber.Leave_S;
            return opCodeNumber;
        }
    }

    /// <summary>
    /// The long form of an opcode (see <see cref="OpCodeMap.GetUncompressedOpCode"/>).
    /// </summary>
    internal readonly struct UncompressedOpCode
    {
        public UncompressedOpCode( OpCodeNumber opCodeNumber, bool hasOperand, int operand )
        {
            this.OpCodeNumber = opCodeNumber;
            this.HasOperand = hasOperand;
            this.Operand = operand;
            this.OperandType = OpCodeMap.GetOperandType( opCodeNumber );
        }

        /// <summary>The opcode has no other form.</summary>
        public bool IsNull => this.OpCodeNumber == 0 && !this.HasOperand;

        public OpCodeNumber OpCodeNumber { get; }

        /// <summary>The operand is implied by the short opcode (<c>ldloc.1</c>), given in <see cref="Operand"/>.</summary>
        public bool HasOperand { get; }

        public int Operand { get; }

        public OperandType OperandType { get; }
    }
}
