using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A type defined in a module. A top-level type is named with its namespace (<c>Ns.Type</c>); a nested type has its
    /// simple name and is a child of its declaring type (<see cref="Types"/>).
    /// </summary>
    public sealed partial class TypeDefDeclaration : NamedMetadataDeclaration, IType, INamedType, IGenericTypeDefinition, IGenericDefinitionDefinition,
                                                      ITypeContainer, IMemberRefResolutionScope, ISecurable, IRemovable, ITypeDeclaration
    {
        private IType baseType;

        public TypeDefDeclaration()
        {
            this.Types = new TypeDefDeclarationCollection( this, "types" );
            this.Methods = new MethodDefDeclarationCollection( this, "methods" );
            this.Fields = new FieldDefDeclarationCollection( this, "fields" );
            this.Properties = new PropertyDeclarationCollection( this, "properties" );
            this.Events = new EventDeclarationCollection( this, "events" );
            this.GenericParameters = new GenericParameterDeclarationCollection( this, "genericParameters" );
            this.InterfaceImplementations = new InterfaceImplementationDeclarationCollection( this, "interfaceImplementations" );
            this.FieldRefs = new FieldRefDeclarationCollection( this, "fieldRefs" );
            this.MethodRefs = new MethodRefDeclarationCollection( this, "methodRefs" );
            this.PermissionSets = new PermissionSetDeclarationCollection( this, "permissionSets" );
        }

        public TypeAttributes Attributes { get; set; }

        /// <summary>
        /// Gets or sets whether the type was read from a file (its events are then read when first asked for).
        /// </summary>
        internal bool IsReadFromFile { get; set; }

        // A type made in memory has nothing to load lazily.
        internal override bool IsDeeplyLoaded() => this.IsReadFromFile && this.Module?.ModuleReader != null;

        /// <summary>
        /// Gets or sets the base type (<c>null</c> for <c>System.Object</c> and interfaces).
        /// </summary>
        public IType BaseType
        {
            get => this.baseType;
            set => this.baseType = value;
        }

        /// <summary>
        /// Gets the definition of the base type, or <c>null</c>.
        /// </summary>
        public TypeDefDeclaration BaseTypeDef => this.baseType?.GetTypeDefinition( BindingOptions.DontThrowException );

        /// <summary>
        /// Gets the type that declares the current (nested) type, or <c>null</c>.
        /// </summary>
        public TypeDefDeclaration DeclaringType => this.Parent as TypeDefDeclaration;

        IType IMember.DeclaringType => this.DeclaringType;

        /// <summary>
        /// Gets the nested types.
        /// </summary>
        public TypeDefDeclarationCollection Types { get; }

        public MethodDefDeclarationCollection Methods { get; }

        public FieldDefDeclarationCollection Fields { get; }

        public PropertyDeclarationCollection Properties { get; }

        public EventDeclarationCollection Events { get; }

        public GenericParameterDeclarationCollection GenericParameters { get; }

        public InterfaceImplementationDeclarationCollection InterfaceImplementations { get; }

        public FieldRefDeclarationCollection FieldRefs { get; }

        public MethodRefDeclarationCollection MethodRefs { get; }

        public PermissionSetDeclarationCollection PermissionSets { get; }

        /// <summary>
        /// Gets or sets the packing size of the class layout (0 when the type has none).
        /// </summary>
        public int ExplicitAlignment { get; set; }

        /// <summary>
        /// Gets or sets the size of the class layout (0 when the type has none).
        /// </summary>
        public int ExplicitTypeSize { get; set; }

        IMethodCollection IType.Methods => this.Methods;

        IFieldCollection IType.Fields => this.Fields;

        INamedTypeCollection INamedType.NestedTypes => this.Types;

        IReadOnlyCollection<ITypeDeclaration> ITypeDeclaration.NestedTypes => this.Types.ToArray();

        public TypeIdentifier TypeIdentifier => new TypeIdentifier( NamedTypeHelper.GetRuntimeName( this ), this.DeclaringAssembly?.Name );

        public TypeRefDeclaration ProjectedType => null;

        public bool IsInterface => (this.Attributes & TypeAttributes.Interface) != 0;

        public bool IsAbstract => (this.Attributes & TypeAttributes.Abstract) != 0;

        public bool IsSealed => (this.Attributes & TypeAttributes.Sealed) != 0;

        public bool IsStatic => this.IsAbstract && this.IsSealed;

        /// <summary>
        /// Gets whether the type is the module's special type <c>&lt;Module&gt;</c> (the holder of global members).
        /// </summary>
        public bool IsModuleSpecialType => this.Name == "<Module>" && this.DeclaringType == null;

        public Visibility Visibility => NamedTypeHelper.GetVisibility( this.Attributes );

        /// <summary>
        /// Determines whether the type is a value type (it derives from <c>System.ValueType</c> or <c>System.Enum</c>,
        /// and is not one of these).
        /// </summary>
        public bool IsValueType
        {
            get
            {
                string baseName = this.baseType is INamedType namedBase ? NamedTypeHelper.GetRuntimeName( namedBase ) : null;
                return baseName == "System.Enum" || (baseName == "System.ValueType" && this.Name != "System.Enum");
            }
        }

        public bool IsEnum => this.baseType is INamedType namedBase && NamedTypeHelper.GetRuntimeName( namedBase ) == "System.Enum";

        public bool? IsValueTypeSafe() => this.IsValueType;

        public TypeSignatureElementKind TypeSignatureElementKind => TypeSignatureElementKind.TypeDef;

        #region Generic

        public int GenericParameterCount => this.GenericParameters.Count;

        public IGenericParameter GetGenericParameter( int ordinal ) => this.GenericParameters[ordinal];

        public bool IsGenericDefinition => this.GenericParameters.Count > 0;

        public bool IsGenericInstance => false;

        public bool ContainsGenericArguments() => false;

        /// <summary>
        /// Gets the map of the type's own generic parameters onto themselves (empty for a non-generic type).
        /// </summary>
        public GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None )
            => this.IsGenericDefinition ? DeclarationSignatures.GetIdentityMap( this.Module, this.GenericParameters, null ) : DeclarationSignatures.EmptyMap;

        public IType GetGenericInstance( GenericMap genericMap ) => DeclarationSignatures.GetGenericTypeInstance( this, genericMap );

        #endregion

        #region Type signature

        public int? GetValueSize() => this.ExplicitTypeSize > 0 ? this.ExplicitTypeSize : null;

        public Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments )
            => this.GetSystemType( genericTypeArguments, genericMethodArguments, BindingOptions.Default );

        public Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => NamedTypeHelper.GetSystemType( this, this.DeclaringAssembly, bindingOptions );

        public ITypeSignature MapGenericArguments( GenericMap genericMap ) => this;

        public ITypeSignature GetNakedType( TypeNakingOptions options = TypeNakingOptions.Default ) => this;

        public ITypeSignature TranslateType( ModuleDeclaration targetModule ) => targetModule == this.Module ? this : targetModule.FindType( this );

        public TypeDefDeclaration GetTypeDefinition( BindingOptions bindingOptions = BindingOptions.Default ) => this;

        TypeDefDeclaration ITypeDeclaration.GetTypeDefinition() => this;

        public bool MatchesReference( ITypeSignature reference ) => this.Equals( reference ) || (reference != null && reference.Equals( this ));

        public int GetCanonicalHashCode() => NamedTypeHelper.GetCanonicalHashCode( this );

        public bool Equals( ITypeSignature other )
            => ReferenceEquals( this, other ) || (other is TypeRefDeclaration typeRef && typeRef.GetTypeDefinition( BindingOptions.DontThrowException ) == this);

        public void Visit( string role, Visitor<ITypeSignature> visitor ) => visitor( this, role, this );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options )
            => this.WriteReflectionName( stringBuilder, options, NameMapper.Default );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            NamedTypeHelper.WriteReflectionName( this, this.DeclaringType, stringBuilder, options & ~ReflectionNameOptions.UseAssemblyName, mapper );
            if ( (options & ReflectionNameOptions.UseAssemblyName) != 0 && this.DeclaringType == null && this.DeclaringAssembly != null )
                stringBuilder.Append( ", " ).Append( this.DeclaringAssembly.FullName );
        }

        #endregion

        /// <summary>
        /// Determines whether the type is, or derives from, or implements the given type.
        /// </summary>
        public bool IsDerivedFrom( ITypeSignature type )
        {
            for ( TypeDefDeclaration cursor = this; cursor != null; cursor = cursor.BaseTypeDef )
            {
                if ( MemberLookup.TypeMatches( cursor, type ) )
                    return true;

                foreach ( InterfaceImplementationDeclaration implementation in cursor.InterfaceImplementations )
                {
                    if ( MemberLookup.TypeMatches( implementation.ImplementedInterface, type ) ||
                         (implementation.ImplementedInterface.GetTypeDefinition( BindingOptions.DontThrowException ) is TypeDefDeclaration interfaceDef &&
                          interfaceDef != cursor && interfaceDef.IsDerivedFrom( type )) )
                        return true;
                }
            }

            return false;
        }

        public ITypeSignature Translate( ModuleDeclaration targetModule ) => this.TranslateType( targetModule );

        /// <summary>
        /// Gets the interfaces the type implements, with those of its base types and those the interfaces extend.
        /// </summary>
        public IEnumerable<ITypeSignature> GetInterfacesRecursive()
        {
            HashSet<ITypeSignature> seen = new HashSet<ITypeSignature>();
            List<ITypeSignature> result = new List<ITypeSignature>();
            for ( TypeDefDeclaration cursor = this; cursor != null; cursor = cursor.BaseTypeDef )
                AddInterfaces( cursor, seen, result );
            return result;
        }

        private static void AddInterfaces( TypeDefDeclaration type, HashSet<ITypeSignature> seen, List<ITypeSignature> result )
        {
            foreach ( InterfaceImplementationDeclaration implementation in type.InterfaceImplementations )
            {
                if ( implementation.ImplementedInterface == null || !seen.Add( implementation.ImplementedInterface ) )
                    continue;

                result.Add( implementation.ImplementedInterface );
                if ( implementation.ImplementedInterface.GetTypeDefinition( BindingOptions.DontThrowException ) is TypeDefDeclaration interfaceDef )
                    AddInterfaces( interfaceDef, seen, result );
            }
        }

        /// <summary>
        /// Removes the type from its parent.
        /// </summary>
        public void Remove()
        {
            switch ( this.Parent )
            {
                case TypeDefDeclaration declaringType:
                    declaringType.Types.Remove( this );
                    break;
                case ModuleDeclaration module:
                    module.Types.Remove( this );
                    break;
            }
        }

        public override IType ParentType => this; // A type is its own parent type (type-level aspects are told so).

        public override IMember ParentMember => this.DeclaringType;

        public override TokenType GetTokenType() => TokenType.TypeDef;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );

        internal override IModuleElement TranslateImpl( ModuleDeclaration targetModule ) => this.TranslateType( targetModule );

        /// <summary>
        /// Gets a nested type by its path below the current type (<c>Inner</c> or <c>Inner+Deeper</c>).
        /// </summary>
        internal TypeDefDeclaration FindNestedType( string path )
        {
            int separator = path.IndexOfAny( new[] { '+', '/' } );
            TypeDefDeclaration nested = this.Types.GetByName( separator < 0 ? path : path.Substring( 0, separator ) );
            return separator < 0 || nested == null ? nested : nested.FindNestedType( path.Substring( separator + 1 ) );
        }
    }
}
