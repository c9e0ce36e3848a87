/*
 * Lets a type reference act as a type signature: writing and equality go to the
 * NamedTypeSignatures helpers, and assignment distance works through the definition that the
 * reference resolves to.
 */
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    partial class TypeRefDeclaration : ITypeSignatureInternal
    {
        void ITypeSignatureInternal.WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
            => NamedTypeSignatures.WriteILReference( this, writer, options );

        void ITypeSignatureInternal.Write( BufferWriter bufferWriter, ModuleWriter moduleWriter ) => NamedTypeSignatures.Write( this, bufferWriter, moduleWriter );

        /// <summary>
        /// Unlike a definition, which ignores this call, a reference records the value-type flag as
        /// a hint, since its definition may not be at hand.
        /// </summary>
        void ITypeSignatureInternal.SetIsValueType( bool isValueType ) => this.IsValueTypeHint = isValueType;

        /// <summary>
        /// Equality uses the shared named-type comparison with the caller's binding options, so a
        /// reference can compare equal to another reference or to a definition of the same type.
        /// </summary>
        bool ITypeSignatureInternal.Equals( ITypeSignature reference, BindingOptions options ) => NamedTypeSignatures.Equals( this, reference, options );

        /// <summary>
        /// A reference is as assignable as its definition; one that cannot be resolved is assignable only to an equal type.
        /// </summary>
        int ITypeSignatureInternal.GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                          GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
            => NamedTypeSignatures.GetAssignmentDistance( this, this.GetTypeDefinition( BindingOptions.DontThrowException ), baseType, genericMap, options,
                                                          genericConstraintCollector, out derivedGenericMap );
    }
}
