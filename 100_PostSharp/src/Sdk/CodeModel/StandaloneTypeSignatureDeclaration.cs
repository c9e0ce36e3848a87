/*
 * A standalone signature that wraps a single type signature and forwards the type-signature,
 * generic, reflection-name, equality and IL-writing members to it, so the wrapper can be used
 * wherever a type signature is expected. Most members are explicit interface implementations;
 * outside the interfaces only IsValueTypeSafe is public. Results such as naked, mapped or
 * translated types come straight from the wrapped signature and are not wrapped again.
 */
using System;
using System.Text;
using PostSharp.Collections;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public sealed class StandaloneTypeSignatureDeclaration : StandaloneSignatureDeclaration, ITypeSignatureDeclaration, ITypeSignatureInternal, IEquatable<ITypeSignature>
    {
        private readonly ITypeSignatureInternal typeSignature;


        /// <summary>
        /// The argument is cast to ITypeSignatureInternal, so a signature that does not implement
        /// it raises InvalidCastException here; a null argument passes the cast and fails on the
        /// first forwarded call.
        /// </summary>
        public StandaloneTypeSignatureDeclaration( StandaloneSignatureKind kind, ITypeSignature typeSignature ) :
            base( kind )
        {
            this.typeSignature = (ITypeSignatureInternal) typeSignature;
        }

        void IVisitable<ITypeSignature>.Visit( string role, Visitor<ITypeSignature> visitor )
        {
            // Visitors see the wrapped signature's structure under the same role.
            this.typeSignature.Visit(role, visitor);
        }

        bool IGeneric.ContainsGenericArguments()
        {
            return ((IGeneric)this.typeSignature).ContainsGenericArguments();
        }

        /// <summary>
        /// The generic context is the wrapped signature's, so generic arguments resolve exactly as
        /// for the unwrapped type.
        /// </summary>
        GenericMap IGeneric.GetGenericContext( GenericContextOptions options )
        {
            return ((IGeneric)this.typeSignature).GetGenericContext( options );
        }

        bool IGeneric.IsGenericDefinition => ((IGeneric) this.typeSignature).IsGenericDefinition;

        bool IGeneric.IsGenericInstance => ((IGeneric) this.typeSignature).IsGenericInstance;

        /// <summary>
        /// Equality is decided by the wrapped signature against the other value; the wrapper itself
        /// adds no identity.
        /// </summary>
        bool IEquatable<ITypeSignature>.Equals(ITypeSignature other )
        {
            return ((IEquatable<ITypeSignature>)this.typeSignature).Equals( other );
        }

        void IWriteReflectionName.WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options )
        {
            ((IWriteReflectionName)this.typeSignature).WriteReflectionName(stringBuilder, options);
        }

        void IWriteReflectionName.WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            ((IWriteReflectionName)this.typeSignature).WriteReflectionName(stringBuilder, options, mapper);
        }

        /// <summary>
        /// Value size is whatever the wrapped signature reports, including null.
        /// </summary>
        int? ITypeSignature.GetValueSize() => ((ITypeSignature) this.typeSignature).GetValueSize();

        Type ITypeSignature.GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments )
        {
            return ((ITypeSignature)this.typeSignature).GetSystemType( genericTypeArguments, genericMethodArguments );
        }

        /// <summary>
        /// Same forwarding as the overload above, with the binding options passed through.
        /// </summary>
        Type ITypeSignature.GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
        {
            return ((ITypeSignature)this.typeSignature).GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );
        }

        ITypeSignature ITypeSignature.MapGenericArguments( GenericMap genericMap )
        {
            // The mapped result is the wrapped signature's own result, not a new wrapper.
            return ((ITypeSignature)this.typeSignature).MapGenericArguments( genericMap );
        }

        /// <summary>
        /// Callers that take the naked type, such as GenericConstraintCollector, get the wrapped
        /// signature's naked type rather than this wrapper.
        /// </summary>
        ITypeSignature ITypeSignature.GetNakedType( TypeNakingOptions options )
        {
            return ((ITypeSignature)this.typeSignature).GetNakedType( options );
        }

        ITypeSignature ITypeSignature.TranslateType( ModuleDeclaration targetModule )
        {
            // Translation into another module yields the wrapped signature's translation,
            // unwrapped.
            return ((ITypeSignature)this.typeSignature).TranslateType( targetModule );
        }

        TypeDefDeclaration ITypeSignature.GetTypeDefinition( BindingOptions bindingOptions )
        {
            return ((ITypeSignature)this.typeSignature).GetTypeDefinition( bindingOptions );
        }

        bool ITypeSignature.MatchesReference( ITypeSignature reference )
        {
            return ((ITypeSignature)this.typeSignature).MatchesReference( reference );
        }

        /// <summary>
        /// The canonical hash is forwarded so it matches the wrapped signature's.
        /// </summary>
        int ITypeSignature.GetCanonicalHashCode() => ((ITypeSignature) this.typeSignature).GetCanonicalHashCode();

        TypeSignatureElementKind ITypeSignature.TypeSignatureElementKind => ((ITypeSignature) this.typeSignature).TypeSignatureElementKind;

        bool ITypeSignature.IsSealed => ((ITypeSignature) this.typeSignature).IsSealed;

        public bool? IsValueTypeSafe()
        {
            return ((ITypeSignature) this.typeSignature).IsValueTypeSafe();
        }

        /// <summary>
        /// Both WriteILReference paths, this override and the interface member, emit the wrapped
        /// signature's reference with identical arguments.
        /// </summary>
        internal override void WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            this.typeSignature.WriteILReference(writer, genericMap, options);
        }

        /// <summary>
        /// Binding-aware equality is forwarded with the options unchanged.
        /// </summary>
        bool ITypeSignatureInternal.Equals( ITypeSignature reference, BindingOptions options )
        {
            return this.typeSignature.Equals( reference, options );
        }

        /// <summary>
        /// The binary signature written is the wrapped signature's encoding.
        /// </summary>
        void ITypeSignatureInternal.Write( BufferWriter bufferWriter, ModuleWriter moduleWriter )
        {
            this.typeSignature.Write( bufferWriter, moduleWriter );
        }

        /// <summary>
        /// The flag is ignored here; IsValueTypeSafe answers from the wrapped signature.
        /// </summary>
        void ITypeSignatureInternal.SetIsValueType( bool isValueType )
        {
        }

        /// <summary>
        /// Assignment distance and any generic constraints gathered by the collector come from the
        /// wrapped signature, with the resulting generic map passed back unchanged.
        /// </summary>
        int ITypeSignatureInternal.GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options, GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
        {
            return this.typeSignature.GetAssignmentDistance( baseType, genericMap, options, genericConstraintCollector, out derivedGenericMap );
        }

        void ITypeSignatureInternal.WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            this.typeSignature.WriteILReference( writer, genericMap, options );
        }
    }
}
