/*
 * Models a reference to a type that is defined elsewhere, and answers most questions about it by
 * resolving it to its TypeDefDeclaration. GetTypeDefinition follows the parent chain: a declaring
 * type reference, an assembly reference (with its type forwarders), a module reference, or the
 * module itself. It caches the first successful result. Attributes, sealedness, value-type-ness,
 * generic parameter count, value size and cross-module equality all use that resolution without
 * throwing, and fall back to fixed defaults when it fails. Nested type, field and method
 * references live in three child collections owned by the reference.
 */
using System;
using System.Reflection;
using System.Text;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A reference to a type of another module or assembly. Its parent is its resolution scope (an assembly reference,
    /// a module reference, the module, or the type reference that declares it).
    /// </summary>
    public sealed partial class TypeRefDeclaration : NamedMetadataDeclaration, IType, INamedType, IGenericTypeDefinition, IMemberRefResolutionScope, ITypeRefResolutionScope
    {
        /// <summary>
        /// Cache of the resolved definition. It is set only on success in GetTypeDefinition, so a
        /// failed lookup is attempted again on the next call.
        /// </summary>
        private TypeDefDeclaration resolved;

        public TypeRefDeclaration()
        {
            // Each collection is created with this reference as its owner and a role name, so
            // nested references see this one as their parent.
            this.TypeRefs = new TypeRefDeclarationCollection( this, "typeRefs" );
            this.FieldRefs = new FieldRefDeclarationCollection( this, "fieldRefs" );
            this.MethodRefs = new MethodRefDeclarationCollection( this, "methodRefs" );
        }

        /// <summary>
        /// Gets the nested type references.
        /// </summary>
        public TypeRefDeclarationCollection TypeRefs { get; }

        public FieldRefDeclarationCollection FieldRefs { get; }

        public MethodRefDeclarationCollection MethodRefs { get; }

        /// <summary>
        /// Gets the resolution scope (the parent).
        /// </summary>
        public ITypeRefResolutionScope ResolutionScope => this.Parent as ITypeRefResolutionScope;

        /// <summary>
        /// Gets the type reference that declares the current one, or <c>null</c>.
        /// </summary>
        public TypeRefDeclaration DeclaringType => this.Parent as TypeRefDeclaration;

        /// <summary>
        /// Returns null through the interface when the parent is not a type reference, for example
        /// when it is an assembly reference.
        /// </summary>
        IType IMember.DeclaringType => this.DeclaringType;

        IMethodCollection IType.Methods => this.MethodRefs;

        IFieldCollection IType.Fields => this.FieldRefs;

        INamedTypeCollection INamedType.NestedTypes => this.TypeRefs;

        /// <summary>
        /// When no assembly can be found, the identifier carries a null assembly name.
        /// </summary>
        public TypeIdentifier TypeIdentifier => new TypeIdentifier( NamedTypeHelper.GetRuntimeName( this ), this.DeclaringAssembly?.Name );

        public TypeRefDeclaration ProjectedType => null;

        /// <summary>
        /// Gets the assembly the reference points to.
        /// </summary>
        public override IAssembly DeclaringAssembly
        {
            get
            {
                // A nested reference climbs to its outermost declaring reference. A module
                // reference or the module as parent gives the current module's own assembly.
                switch ( this.Parent )
                {
                    case TypeRefDeclaration declaringType:
                        return declaringType.DeclaringAssembly;
                    case AssemblyRefDeclaration assemblyRef:
                        return assemblyRef;
                    default:
                        return this.Module?.Assembly;
                }
            }
        }

        /// <summary>
        /// If resolution fails, the value is TypeAttributes.Class, and Visibility is derived from
        /// that value.
        /// </summary>
        public TypeAttributes Attributes => this.GetTypeDefinition( BindingOptions.DontThrowException )?.Attributes ?? TypeAttributes.Class;

        public bool IsStatic => false;

        public Visibility Visibility => NamedTypeHelper.GetVisibility( this.Attributes );

        public bool IsSealed => this.GetTypeDefinition( BindingOptions.DontThrowException )?.IsSealed ?? false;

        public TypeSignatureElementKind TypeSignatureElementKind => TypeSignatureElementKind.TypeRef;

        /// <summary>
        /// Tells the reference that the type is a value type (when a signature says so), so that the answer needs no
        /// resolution.
        /// </summary>
        public bool? IsValueTypeHint { get; set; }

        /// <summary>
        /// A set hint wins even over a resolvable definition. The result is null when there is no
        /// hint and the type cannot be resolved.
        /// </summary>
        public bool? IsValueTypeSafe() => this.IsValueTypeHint ?? this.GetTypeDefinition( BindingOptions.DontThrowException )?.IsValueType;

        /// <summary>
        /// Resolves the reference to the type definition, reading the referenced assembly when needed and following type
        /// forwarders.
        /// </summary>
        public TypeDefDeclaration GetTypeDefinition( BindingOptions bindingOptions = BindingOptions.Default )
        {
            // A cached result is returned whatever bindingOptions asks for.
            if ( this.resolved != null )
                return this.resolved;

            TypeDefDeclaration result;
            switch ( this.Parent )
            {
                case TypeRefDeclaration declaringType:
                    // Resolves the declaring reference first, recursively, and then finds this
                    // name among its nested types. If the outer lookup fails, the result is null
                    // and NotFound is reported under this reference's name.
                    result = declaringType.GetTypeDefinition( bindingOptions )?.Types.GetByName( this.Name );
                    break;

                case AssemblyRefDeclaration assemblyRef:
                    // DontThrowException is forced for the assembly envelope, so an unreadable
                    // assembly is reported below as a missing type rather than as a missing
                    // assembly.
                    result = ResolveInAssembly( assemblyRef.GetAssemblyEnvelope( bindingOptions | BindingOptions.DontThrowException ), this.Name, bindingOptions );
                    break;

                case ModuleRefDeclaration moduleRef:
                    // Looks for the type in the module of that name within the current module's
                    // assembly.
                    result = this.Module.AssemblyEnvelope?.Modules.GetByName( moduleRef.Name )?.FindTypeDefinition( this.Name );
                    break;

                default:
                    // Any other parent, such as the module itself, is searched as a type defined
                    // in the current module.
                    result = this.Module?.FindTypeDefinition( this.Name );
                    break;
            }

            // A failed result is not cached; the binding options passed to NotFound decide the
            // outcome.
            if ( result == null )
                return MemberLookup.NotFound<TypeDefDeclaration>( bindingOptions, "type", this.ToString(), this.DeclaringAssembly );

            this.resolved = result;
            return result;
        }

        /// <summary>
        /// Returns null when there is no assembly. A type forwarded from A to B and then to C is
        /// found by recursing once per forwarder.
        /// </summary>
        private static TypeDefDeclaration ResolveInAssembly( AssemblyEnvelope assembly, string typeName, BindingOptions bindingOptions )
        {
            if ( assembly == null )
                return null;

            TypeDefDeclaration typeDef = assembly.GetTypeDefinition( typeName, BindingOptions.DontThrowException );
            if ( typeDef != null )
                return typeDef;

            // A type forwarded to another assembly.
            ExportedTypeDeclaration exported = assembly.ManifestModule.AssemblyManifest?.FindExportedType( typeName );
            return exported?.ForwardedTo != null
                ? ResolveInAssembly( exported.ForwardedTo.GetAssemblyEnvelope( bindingOptions | BindingOptions.DontThrowException ), typeName, bindingOptions )
                : null;
        }

        // A reference to a generic type is a generic definition, with the generic parameters of the type it points to.
        public int GenericParameterCount => this.GetTypeDefinition( BindingOptions.DontThrowException )?.GenericParameters.Count ?? 0;

        /// <summary>
        /// Hands out the module cache's shared type parameter for the ordinal, not a parameter
        /// taken from the resolved definition.
        /// </summary>
        public IGenericParameter GetGenericParameter( int ordinal ) => this.Module.Cache.GetGenericParameter( ordinal, GenericParameterKind.Type );

        /// <summary>
        /// An unresolvable reference counts as non-generic, because its count falls back to 0.
        /// </summary>
        public bool IsGenericDefinition => this.GenericParameterCount > 0;

        public bool IsGenericInstance => false;

        public bool ContainsGenericArguments() => false;

        /// <summary>
        /// For a definition with 2 parameters, the map holds 2 type-kind parameters from the module
        /// cache, with no method parameters.
        /// </summary>
        public GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None )
            => this.IsGenericDefinition
                ? new GenericMap( this.Module, this.Module.Cache.GetGenericParameterArray( this.GenericParameterCount, GenericParameterKind.Type ), null )
                : DeclarationSignatures.EmptyMap;

        /// <summary>
        /// Builds or reuses a type specification in this reference's own module. A non-generic
        /// reference returns itself and ignores the map.
        /// </summary>
        public IType GetGenericInstance( GenericMap genericMap )
            => this.IsGenericDefinition
                ? this.Module.TypeSpecs.GetBySignature( new TypeSignatures.GenericTypeInstanceTypeSignature( this, genericMap.GetGenericTypeParameters() ) )
                : this;

        public int? GetValueSize() => this.GetTypeDefinition( BindingOptions.DontThrowException )?.GetValueSize();

        public Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments )
            => this.GetSystemType( genericTypeArguments, genericMethodArguments, BindingOptions.Default );

        /// <summary>
        /// The generic arguments are not used: the type is looked up by name in the declaring
        /// assembly.
        /// </summary>
        public Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => NamedTypeHelper.GetSystemType( this, this.DeclaringAssembly, bindingOptions );

        /// <summary>
        /// A type reference holds no generic arguments, so mapping leaves it unchanged.
        /// </summary>
        public ITypeSignature MapGenericArguments( GenericMap genericMap ) => this;

        public ITypeSignature GetNakedType( TypeNakingOptions options = TypeNakingOptions.Default ) => this;

        /// <summary>
        /// In another module, FindType supplies that module's equivalent of this reference.
        /// </summary>
        public ITypeSignature TranslateType( ModuleDeclaration targetModule ) => targetModule == this.Module ? this : targetModule.FindType( this );

        /// <summary>
        /// Tests equality in both directions, so a reference whose own Equals recognises this
        /// reference can still match.
        /// </summary>
        public bool MatchesReference( ITypeSignature reference ) => this.Equals( reference ) || (reference != null && reference.Equals( this ));

        public int GetCanonicalHashCode() => NamedTypeHelper.GetCanonicalHashCode( this );

        public bool Equals( ITypeSignature other )
        {
            if ( ReferenceEquals( this, other ) )
                return true;

            switch ( other )
            {
                case TypeRefDeclaration otherRef:
                    // Within one module, references are equal when their qualified names match
                    // ordinally, with no resolution. Across modules, both must resolve to the same
                    // definition, and an unresolvable reference never matches.
                    return otherRef.Module == this.Module
                        ? string.Equals( MemberLookup.GetQualifiedName( this ), MemberLookup.GetQualifiedName( otherRef ), StringComparison.Ordinal )
                        : this.GetTypeDefinition( BindingOptions.DontThrowException ) is { } definition &&
                          definition == otherRef.GetTypeDefinition( BindingOptions.DontThrowException );
                case TypeDefDeclaration otherDef:
                    // A definition matches only if this reference resolves to that exact
                    // definition.
                    return this.GetTypeDefinition( BindingOptions.DontThrowException ) == otherDef;
                default:
                    return false;
            }
        }

        public void Visit( string role, Visitor<ITypeSignature> visitor ) => visitor( this, role, this );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options )
            => this.WriteReflectionName( stringBuilder, options, NameMapper.Default );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            // UseAssemblyName is removed here, so the declaring-type part of a nested name gets no
            // assembly qualification.
            NamedTypeHelper.WriteReflectionName( this, this.DeclaringType, stringBuilder, options & ~ReflectionNameOptions.UseAssemblyName, mapper );
            // Only the outermost reference appends ", " and the assembly full name, and only when
            // an assembly is known.
            if ( (options & ReflectionNameOptions.UseAssemblyName) != 0 && this.DeclaringType == null && this.DeclaringAssembly != null )
                stringBuilder.Append( ", " ).Append( this.DeclaringAssembly.FullName );
        }

        public override IType ParentType => this.DeclaringType;

        public override IMember ParentMember => this.DeclaringType;

        public override TokenType GetTokenType() => TokenType.TypeRef;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );

        /// <summary>
        /// Translation of the element goes through TranslateType, so a reference in the same module
        /// translates to itself.
        /// </summary>
        internal override IModuleElement TranslateImpl( ModuleDeclaration targetModule ) => this.TranslateType( targetModule );
    }
}
