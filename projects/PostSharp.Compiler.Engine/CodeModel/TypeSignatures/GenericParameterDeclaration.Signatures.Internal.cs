/*
 * Carries out the internal signature operations of a generic parameter declaration by passing most
 * of them to the reference that GetReference returns. Binary signatures and assignment distance
 * are therefore the same as for that reference. Only IL text can differ: a named parameter is
 * written by its quoted name unless ordinals are requested.
 */
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A generic parameter in a signature is written, compared and assigned as the reference to its kind and ordinal.
    /// </summary>
    partial class GenericParameterDeclaration : ITypeSignatureInternal
    {
        void ITypeSignatureInternal.WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            // Ordinals are used when the options ask for them or when the parameter has no name to
            // write.
            if ( ( options & WriteTypeReferenceOptions.UseGenericOrdinal ) != 0 || string.IsNullOrEmpty( this.Name ) )
            {
                ((ITypeSignatureInternal) this.GetReference()).WriteILReference( writer, genericMap, options );
            }
            else
            {
                // A type parameter takes one bang and a method parameter takes two, as in !T and
                // !!T.
                writer.WriteRaw( this.Kind == GenericParameterKind.Type ? "!" : "!!" );
                writer.WriteRaw( NamedTypeSignatures.QuoteIdentifier( this.Name ) );
            }
        }

        /// <summary>
        /// Binary signatures are always encoded through the reference and never by name.
        /// </summary>
        void ITypeSignatureInternal.Write( BufferWriter bufferWriter, ModuleWriter moduleWriter )
            => ((ITypeSignatureInternal) this.GetReference()).Write( bufferWriter, moduleWriter );

        // The special constraints tell whether the parameter is a value type.
        void ITypeSignatureInternal.SetIsValueType( bool isValueType )
        {
        }

        /// <summary>
        /// The binding options are ignored here, and the comparison falls to the one-argument
        /// Equals.
        /// </summary>
        bool ITypeSignatureInternal.Equals( ITypeSignature reference, BindingOptions options )
            => this.Equals( reference );

        int ITypeSignatureInternal.GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                          GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
            => ((ITypeSignatureInternal) this.GetReference()).GetAssignmentDistance( baseType, genericMap, options, genericConstraintCollector,
                                                                                     out derivedGenericMap );
    }
}
