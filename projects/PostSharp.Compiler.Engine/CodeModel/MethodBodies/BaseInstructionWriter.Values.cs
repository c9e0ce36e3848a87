using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    // Conversions between a value on the stack and an object, and reads and writes through an address, chosen by the
    // type of the value (the weaving layer's transformations and method mappings emit them).
    public abstract partial class BaseInstructionWriter
    {
        /// <summary>
        /// Converts the value of <paramref name="type"/> on the stack into an object: value types and generic parameters are
        /// boxed, references are objects already. A by-reference type stands for the type it refers to.
        /// </summary>
        public void EmitConvertToObject( ITypeSignature type )
        {
            type = GetValueType( type );

            if ( IsBoxed( type ) )
            {
                this.EmitInstructionType( OpCodeNumber.Box, type );
            }
        }

        /// <summary>
        /// Converts the object on the stack into a value of <paramref name="type"/>: unboxed for value types and generic
        /// parameters, cast for references other than <see cref="object"/>. A by-reference type stands for the type it refers to.
        /// </summary>
        public void EmitConvertFromObject( ITypeSignature type )
        {
            type = GetValueType( type );

            if ( IsBoxed( type ) )
            {
                this.EmitInstructionType( OpCodeNumber.Unbox_Any, type );
            }
            else if ( !type.IsIntrinsic( IntrinsicType.Object ) )
            {
                this.EmitInstructionType( OpCodeNumber.Castclass, type );
            }
        }

        /// <summary>
        /// Loads the value of <paramref name="type"/> stored at the address on the stack.
        /// </summary>
        public void EmitInstructionLoadIndirect( ITypeSignature type )
        {
            type = type.GetNakedType( TypeNakingOptions.IgnoreModifiers );

            OpCodeNumber opCode = GetIndirectOpCode( type, true );
            if ( opCode == OpCodeNumber.Ldobj )
            {
                this.EmitInstructionType( opCode, type );
            }
            else
            {
                this.EmitInstruction( opCode );
            }
        }

        /// <summary>
        /// Stores the value of <paramref name="type"/> on the stack at the address below it.
        /// </summary>
        public void EmitInstructionStoreIndirect( ITypeSignature type )
        {
            type = type.GetNakedType( TypeNakingOptions.IgnoreModifiers );

            OpCodeNumber opCode = GetIndirectOpCode( type, false );
            if ( opCode == OpCodeNumber.Stobj )
            {
                this.EmitInstructionType( opCode, type );
            }
            else
            {
                this.EmitInstruction( opCode );
            }
        }

        private static ITypeSignature GetValueType( ITypeSignature type )
            => type.GetNakedType( TypeNakingOptions.IgnoreModifiers | TypeNakingOptions.IgnoreManagedPointers );

        // A type whose kind cannot be told (IsValueTypeSafe is null) is boxed too: box leaves a reference unchanged and
        // unbox.any casts it.
        private static bool IsBoxed( ITypeSignature type )
            => type.TypeSignatureElementKind == TypeSignatureElementKind.GenericParameter
               || type.TypeSignatureElementKind == TypeSignatureElementKind.GenericParameterReference
               || type.IsValueTypeSafe() != false;

        private static OpCodeNumber GetIndirectOpCode( ITypeSignature type, bool load )
        {
            if ( type is IntrinsicTypeSignature intrinsic )
            {
                switch ( intrinsic.IntrinsicType )
                {
                    case IntrinsicType.Boolean:
                    case IntrinsicType.Byte:
                        return load ? OpCodeNumber.Ldind_U1 : OpCodeNumber.Stind_I1;

                    case IntrinsicType.SByte:
                        return load ? OpCodeNumber.Ldind_I1 : OpCodeNumber.Stind_I1;

                    case IntrinsicType.Char:
                    case IntrinsicType.UInt16:
                        return load ? OpCodeNumber.Ldind_U2 : OpCodeNumber.Stind_I2;

                    case IntrinsicType.Int16:
                        return load ? OpCodeNumber.Ldind_I2 : OpCodeNumber.Stind_I2;

                    case IntrinsicType.Int32:
                        return load ? OpCodeNumber.Ldind_I4 : OpCodeNumber.Stind_I4;

                    case IntrinsicType.UInt32:
                        return load ? OpCodeNumber.Ldind_U4 : OpCodeNumber.Stind_I4;

                    case IntrinsicType.Int64:
                    case IntrinsicType.UInt64:
                        return load ? OpCodeNumber.Ldind_I8 : OpCodeNumber.Stind_I8;

                    case IntrinsicType.Single:
                        return load ? OpCodeNumber.Ldind_R4 : OpCodeNumber.Stind_R4;

                    case IntrinsicType.Double:
                        return load ? OpCodeNumber.Ldind_R8 : OpCodeNumber.Stind_R8;

                    case IntrinsicType.IntPtr:
                    case IntrinsicType.UIntPtr:
                        return load ? OpCodeNumber.Ldind_I : OpCodeNumber.Stind_I;

                    case IntrinsicType.Object:
                    case IntrinsicType.String:
                        return load ? OpCodeNumber.Ldind_Ref : OpCodeNumber.Stind_Ref;
                }
            }
            else if ( type is PointerTypeSignature || type is MethodPointerTypeSignature )
            {
                return load ? OpCodeNumber.Ldind_I : OpCodeNumber.Stind_I;
            }
            else if ( !IsBoxed( type ) )
            {
                return load ? OpCodeNumber.Ldind_Ref : OpCodeNumber.Stind_Ref;
            }

            return load ? OpCodeNumber.Ldobj : OpCodeNumber.Stobj;
        }
    }
}
