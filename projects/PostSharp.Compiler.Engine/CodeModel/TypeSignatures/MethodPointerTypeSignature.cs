/*
 * Models a pointer-to-method type whose meaning is carried entirely by a wrapped MethodSignature.
 * The module, the visit, generic detection, translation and generic mapping all go to that
 * signature. Translation and mapping return this same instance when the signature comes back
 * unchanged by reference. For binding and assignment the type acts as a native integer: reflection
 * binds it to IntPtr, naking with IgnoreMethodPointers gives the intrinsic IntPtr, and it can be
 * assigned to IntPtr or UIntPtr. It serializes as the MethodPointer element byte followed by the
 * signature, and it prints as "method" plus the signature in both IL and reflection names.
 */
using System;
using System.Text;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    /// <summary>
    /// A pointer to a method of the given signature (<c>method void *(int32)</c>).
    /// </summary>
    public sealed class MethodPointerTypeSignature : TypeSignature
    {
        public MethodPointerTypeSignature( MethodSignature signature )
        {
            // The signature is required because every other member dereferences it.
            this.Signature = signature ?? throw new ArgumentNullException( nameof(signature) );
        }

        public MethodSignature Signature { get; }

        /// <summary>
        /// This can be null, since the MethodSignature constructors accept a null module;
        /// GetNakedType checks for that.
        /// </summary>
        public override ModuleDeclaration Module => this.Signature.Module;

        public override TypeSignatureElementKind TypeSignatureElementKind => TypeSignatureElementKind.MethodPointer;

        public override void Visit( string role, Visitor<ITypeSignature> visitor )
        {
            // The return type is visited first and then each fixed parameter type in order, all
            // under the caller's role.
            VisitChild( this, this.Signature.ReturnType, role, visitor );

            foreach ( ITypeSignature parameterType in this.Signature.ParameterTypes )
            {
                VisitChild( this, parameterType, role, visitor );
            }
        }

        public override bool ContainsGenericArguments() => this.Signature.ReferencesAnyGenericArgument();

        public override ITypeSignature TranslateType( ModuleDeclaration targetModule )
        {
            MethodSignature translated = this.Signature.Translate( targetModule );
            // When the signature is already in the target module, Translate returns the same
            // object, so the pointer keeps its identity and nothing is allocated.
            return ReferenceEquals( translated, this.Signature ) ? this : new MethodPointerTypeSignature( translated );
        }

        public override ITypeSignature MapGenericArguments( GenericMap genericMap )
        {
            // The cast holds because MethodSignature.MapGenericArguments returns either itself or
            // a new MethodSignature built by Map.
            MethodSignature mapped = (MethodSignature) this.Signature.MapGenericArguments( genericMap );
            return ReferenceEquals( mapped, this.Signature ) ? this : new MethodPointerTypeSignature( mapped );
        }

        internal override ITypeSignature GetNakedType( TypeNakingOptions options = TypeNakingOptions.Default )
        {
            // Without its signature, a method pointer is a native integer.
            if ( ( options & TypeNakingOptions.IgnoreMethodPointers ) != 0 && this.Module != null )
            {
                // The native-integer form is produced only when the caller asks to ignore method
                // pointers and a module exists to resolve the intrinsic; otherwise the pointer
                // stays as it is.
                return IntrinsicTypeSignature.GetInstance( IntrinsicType.IntPtr, this.Module );
            }

            return this;
        }

        public override Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions ) => typeof(IntPtr);

        public override bool? IsValueTypeSafe() => true;

        public override int? GetValueSize() => null;

        public override TypeDefDeclaration GetTypeDefinition( BindingOptions bindingOptions = BindingOptions.Default ) => null;

        /// <summary>
        /// The other type must also be a method pointer, and RespectCallingConvention is added so
        /// that the full calling convention is compared except the Generic flag, not just the
        /// instance flag.
        /// </summary>
        internal override bool Equals( ITypeSignature reference, BindingOptions options )
            => reference is MethodPointerTypeSignature other &&
               MethodSignature.Equals( this.Signature, other.Signature, options | BindingOptions.RespectCallingConvention );

        /// <summary>
        /// A fixed constant is mixed into the signature hash so the pointer's hash differs from
        /// that of the bare signature.
        /// </summary>
        public override int GetCanonicalHashCode() => CombineHashCodes( this.Signature.GetHashCode(), 0x1b );

        internal override int GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                     GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
        {
            // The generic map passes through unchanged in every outcome.
            derivedGenericMap = genericMap;

            // Distances are 0 for an equal method pointer, 1 for a native integer and -1 when the
            // pointer is not assignable.
            if ( this.Equals( baseType, BindingOptions.Default ) )
            {
                return 0;
            }

            // A method pointer is stored in a native integer (ldftn).
            if ( ( options & IsAssignableToOptions.RequiresEquality ) == 0 && baseType is IntrinsicTypeSignature intrinsic &&
                 ( intrinsic.IntrinsicType == IntrinsicType.IntPtr || intrinsic.IntrinsicType == IntrinsicType.UIntPtr ) )
            {
                // One step away, because the pointer must be widened to the integer type.
                return 1;
            }

            return -1;
        }

        public override void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            stringBuilder.Append( "method " );
            this.Signature.WriteReflectionName( stringBuilder, options, mapper );
        }

        internal override void Write( BufferWriter bufferWriter, ModuleWriter moduleWriter )
        {
            // The element byte comes first, then the signature with its own calling convention
            // byte.
            bufferWriter.WriteByte( (byte) CorElementType.MethodPointer );

            CallingConvention callingConvention = this.Signature.CallingConvention;
            // The Generic flag is added whenever generic parameters exist, even if the stored
            // convention lacks it; for example, Default with a count of 2 is written as
            // Default|Generic. Equals masks that flag out.
            if ( this.Signature.GenericParameterCount > 0 )
            {
                callingConvention |= CallingConvention.Generic;
            }

            moduleWriter.WriteMethodSignature( bufferWriter, this.Signature, callingConvention );
        }

        internal override void WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            // The IL form looks like "method instance void *(int32)", with the signature supplying
            // everything after the keyword.
            writer.WriteKeyword( "method" );
            this.Signature.WriteILReference( writer, genericMap );
        }
    }
}
