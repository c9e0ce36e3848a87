/*
 * Models a generic parameter of a type or method as a type signature in its own right. The
 * parameter is placed by its Kind (type or method) and its Ordinal, and these two values drive
 * equality, hashing, ordinal naming and the choice among reflection arguments. Context, reflection
 * objects and the declaring definition all come from Parent, which is expected to be the generic
 * type or method.
 */
using System;
using System.Reflection;
using System.Text;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A generic parameter of a type or method definition.
    /// </summary>
    public sealed partial class GenericParameterDeclaration : NamedPositionedMetadataDeclaration, IGenericParameter
    {
        public GenericParameterAttributes Attributes { get; set; }

        public GenericParameterKind Kind { get; set; }

        /// <summary>
        /// Gets the type or method that declares the parameter.
        /// </summary>
        public IGenericDefinition DeclaringElement => this.Parent as IGenericDefinition;

        public GenericParameterTypeSignature GetReference() => DeclarationSignatures.GetGenericParameterReference( this );

        public TypeSignatureElementKind TypeSignatureElementKind => TypeSignatureElementKind.GenericParameter;

        public bool IsSealed => false;

        /// <summary>
        /// The value-type constraint is tested first, so true is returned when it is set; false
        /// means only the reference-type constraint is set, and null means neither constrains it.
        /// </summary>
        public bool? IsValueTypeSafe()
            => (this.Attributes & GenericParameterAttributes.NotNullableValueTypeConstraint) != 0 ? true :
               (this.Attributes & GenericParameterAttributes.ReferenceTypeConstraint) != 0 ? false : null;

        public int? GetValueSize() => null;

        public bool IsGenericDefinition => false;

        public bool IsGenericInstance => false;

        /// <summary>
        /// A generic parameter is itself an open generic argument, so this is always true.
        /// </summary>
        public bool ContainsGenericArguments() => true;

        /// <summary>
        /// Without a declaring element, the shared empty map is returned.
        /// </summary>
        public GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None )
            => ((IGeneric) this.DeclaringElement)?.GetGenericContext( options ) ?? DeclarationSignatures.EmptyMap;

        public Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments )
            => this.GetSystemType( genericTypeArguments, genericMethodArguments, BindingOptions.Default );

        public Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
        {
            // Type parameters take their value from the type arguments and method parameters from
            // the method arguments. For a method parameter of ordinal 1 and method arguments [int,
            // string], the result is string.
            Type[] arguments = this.Kind == GenericParameterKind.Type ? genericTypeArguments : genericMethodArguments;
            if ( arguments != null && this.Ordinal < arguments.Length )
                return arguments[this.Ordinal];

            // Fallback when no argument was supplied for the ordinal: the declaring definition is
            // bound through reflection and its open generic parameter at the same ordinal is
            // returned, or null when that fails.
            object definition = this.DeclaringElement?.GetReflectionObject( null, null, bindingOptions );
            Type[] parameters = definition is Type type ? type.GetGenericArguments() : (definition as MethodInfo)?.GetGenericArguments();
            return parameters != null && this.Ordinal < parameters.Length ? parameters[this.Ordinal] : null;
        }

        public ITypeSignature MapGenericArguments( GenericMap genericMap ) => DeclarationSignatures.MapGenericParameter( this, genericMap );

        public ITypeSignature GetNakedType( TypeNakingOptions options = TypeNakingOptions.Default ) => this;

        public ITypeSignature TranslateType( ModuleDeclaration targetModule ) => DeclarationSignatures.TranslateGenericParameter( this, targetModule );

        public TypeDefDeclaration GetTypeDefinition( BindingOptions bindingOptions = BindingOptions.Default )
            => MemberLookup.NotFound<TypeDefDeclaration>( bindingOptions, "type definition of the generic parameter", this.Name, this.Parent );

        public bool MatchesReference( ITypeSignature reference ) => this.Equals( reference );

        /// <summary>
        /// Kind sits in the upper bits and Ordinal in the lower, so parameters of the same kind
        /// hash by ordinal alone.
        /// </summary>
        public int GetCanonicalHashCode() => ((int) this.Kind << 16) ^ this.Ordinal;

        /// <summary>
        /// Apart from identity, another IGenericParameter matches only when its element kind is not
        /// GenericParameter and both its kind and its ordinal equal this parameter's.
        /// </summary>
        public bool Equals( ITypeSignature other )
            => ReferenceEquals( this, other ) ||
               (other is IGenericParameter parameter && other.TypeSignatureElementKind != TypeSignatureElementKind.GenericParameter &&
                parameter.Kind == this.Kind && parameter.Ordinal == this.Ordinal);

        public void Visit( string role, Visitor<ITypeSignature> visitor ) => visitor( this, role, this );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options ) => this.WriteReflectionName( stringBuilder, options, NameMapper.Default );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            // The IL ordinal notation writes "!" for a type parameter and "!!" for a method
            // parameter, so method parameter 2 becomes "!!2".
            if ( (options & ReflectionNameOptions.UseOrdinalsForGenerics) != 0 )
                stringBuilder.Append( this.Kind == GenericParameterKind.Type ? "!" : "!!" ).Append( this.Ordinal );
            else
                stringBuilder.Append( (mapper ?? NameMapper.Default).GetName( this, options ) );
        }

        public override IType ParentType => this.Parent as IType ?? (this.Parent as IMember)?.DeclaringType;

        public override IMember ParentMember => this.Parent as IMember;

        public override TokenType GetTokenType() => TokenType.GenericParam;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );
    }
}

