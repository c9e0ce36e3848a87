/*
 * Lets a type definition act as a type signature by forwarding writing, IL references, equality
 * and assignment distance to the NamedTypeSignatures helpers.
 */
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    partial class TypeDefDeclaration : ITypeSignatureInternal
    {
        /// <summary>
        /// The generic map is not forwarded; the named-type writer takes only the type and the
        /// options.
        /// </summary>
        void ITypeSignatureInternal.WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
            => NamedTypeSignatures.WriteILReference( this, writer, options );

        void ITypeSignatureInternal.Write( BufferWriter bufferWriter, ModuleWriter moduleWriter ) => NamedTypeSignatures.Write( this, bufferWriter, moduleWriter );

        // Whether a definition is a value type is known from its base type.
        void ITypeSignatureInternal.SetIsValueType( bool isValueType )
        {
        }

        bool ITypeSignatureInternal.Equals( ITypeSignature reference, BindingOptions options ) => NamedTypeSignatures.Equals( this, reference, options );

        /// <summary>
        /// The definition passes itself twice, as the signature and as its already-resolved
        /// definition; a type reference passes the definition it resolves to instead.
        /// </summary>
        int ITypeSignatureInternal.GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                          GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
            => NamedTypeSignatures.GetAssignmentDistance( this, this, baseType, genericMap, options, genericConstraintCollector, out derivedGenericMap );
    }
}
