/*
 * Defines the typed child collections of metadata declarations: type, method, field, property and
 * reference tables, generic parameters, interface and method implementations, semantics, specs,
 * permission sets, signatures and custom attributes. Each class fixes RequiresEmitOrdering for its
 * base collection. Some expose their items through the INamedTypeCollection, IMethodCollection or
 * IFieldCollection views. Name lookups come from the unique or non-unique base collections, while
 * MemberLookup matches types and signatures and handles a miss according to BindingOptions. The
 * reference collections fall back to the owner type's definition when the module does not yet
 * reference a member. The type-spec and method-spec collections can create and add an entry on a
 * miss, so later lookups find it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections
{
    // The child collections of the declarations. The reader fills them when it reads the module (events and exported
    // types load when first read, through the module's reader).

    public sealed class TypeDefDeclarationCollection : UniquelyNamedTokenOrderedDeclarationCollection<TypeDefDeclaration>, INamedTypeCollection
    {
        /// <summary>
        /// The constructor is internal, so the code model creates these collections for its
        /// declarations; parent and role go to the base collection.
        /// </summary>
        internal TypeDefDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        /// <summary>
        /// Among the collections here, only type, method and field definitions return true; the
        /// others return false or keep their base's setting.
        /// </summary>
        protected override bool RequiresEmitOrdering => true;

        /// <summary>
        /// Explicit interface members expose the typed results as INamedType without changing the
        /// public typed API.
        /// </summary>
        INamedType INamedTypeCollection.GetByName( string name ) => this.GetByName( name );

        /// <summary>
        /// Cast gives the enumerator of the interface element type over the same items.
        /// </summary>
        IEnumerator<INamedType> IEnumerable<INamedType>.GetEnumerator() => this.Cast<INamedType>().GetEnumerator();
    }

    public sealed class TypeRefDeclarationCollection : UniquelyNamedTokenOrderedDeclarationCollection<TypeRefDeclaration>, INamedTypeCollection
    {
        internal TypeRefDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;

        INamedType INamedTypeCollection.GetByName( string name ) => this.GetByName( name );

        IEnumerator<INamedType> IEnumerable<INamedType>.GetEnumerator() => this.Cast<INamedType>().GetEnumerator();
    }

    public sealed class TypeSpecDeclarationCollection : TokenOrderedDeclarationCollection<TypeSpecDeclaration>
    {
        internal TypeSpecDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;

        /// <summary>
        /// Gets the type specification of a signature, optionally creating it.
        /// </summary>
        public TypeSpecDeclaration GetBySignature( ITypeSignature signature, bool create = true )
        {
            // A linear scan over all specs; entries without a signature are skipped. It returns
            // the first one whose signature Equals the requested one.
            foreach ( TypeSpecDeclaration typeSpec in this )
            {
                if ( typeSpec.Signature != null && typeSpec.Signature.Equals( signature ) )
                    return typeSpec;
            }

            // With create false, a miss returns null rather than a new spec.
            if ( !create )
                return null;

            TypeSpecDeclaration created = new TypeSpecDeclaration { Signature = signature };
            // Adding the new spec means the next call with an equal signature finds it instead of
            // creating a duplicate.
            this.Add( created );
            return created;
        }
    }

    public sealed class MethodDefDeclarationCollection : NonUniquelyNamedTokenOrderedDeclarationCollection<MethodDefDeclaration>, IMethodCollection
    {
        internal MethodDefDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => true;

        /// <summary>
        /// The owner is assumed to be an IMetadataDeclaration; another owner would fail this cast.
        /// </summary>
        IMetadataDeclaration IMethodCollection.Parent => (IMetadataDeclaration) this.Owner;

        public IMethod GetMethod( string name, IMethodSignature signature, BindingOptions bindingOptions = BindingOptions.Default )
            => MemberLookup.FindMethod( this.GetByName( name ), signature, bindingOptions, name, this.Owner );

        IEnumerable<IMethod> IMethodCollection.GetByName( string name ) => this.GetByName( name );

        IEnumerator<IMethod> IEnumerable<IMethod>.GetEnumerator() => this.Cast<IMethod>().GetEnumerator();
    }

    public sealed class FieldDefDeclarationCollection : UniquelyNamedTokenOrderedDeclarationCollection<FieldDefDeclaration>, IFieldCollection
    {
        internal FieldDefDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => true;

        public IField GetField( string name, ITypeSignature type, BindingOptions bindingOptions = BindingOptions.Default )
        {
            FieldDefDeclaration field = this.GetByName( name );
            // A null requested type, or a field whose type is unknown, matches on name alone;
            // otherwise the field types must match.
            if ( field != null && (type == null || field.FieldType == null || MemberLookup.TypeMatches( field.FieldType, type )) )
                return field;

            // A miss is handed to MemberLookup.NotFound with the options, the member kind, the
            // name and the owner.
            return MemberLookup.NotFound<IField>( bindingOptions, "field", name, this.Owner );
        }

        IField IFieldCollection.GetByName( string name ) => this.GetByName( name );

        IEnumerator<IField> IEnumerable<IField>.GetEnumerator() => this.Cast<IField>().GetEnumerator();
    }

    public sealed class PropertyDeclarationCollection : NonUniquelyNamedTokenOrderedDeclarationCollection<PropertyDeclaration>
    {
        internal PropertyDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;

        /// <summary>
        /// Gets the property of a name whose getter or setter matches the given signature (or the only one of the name).
        /// </summary>
        public PropertyDeclaration GetProperty( string name, IMethodSignature signature, BindingOptions bindingOptions = BindingOptions.Default )
        {
            foreach ( PropertyDeclaration property in this.GetByName( name ) )
            {
                // Returns the first property of the name that fits. It fits when no signature is
                // given, when it has no getter (so a setter-only property always fits), or when
                // its getter matches. Example: with indexers Item(int) and Item(string), a getter
                // signature taking string selects the second.
                if ( signature == null || property.Getter == null || MemberLookup.SignatureMatches( property.Getter, signature ) )
                    return property;
            }

            return MemberLookup.NotFound<PropertyDeclaration>( bindingOptions, "property", name, this.Owner );
        }
    }

    public sealed class MethodRefDeclarationCollection : NonUniquelyNamedTokenOrderedDeclarationCollection<MethodRefDeclaration>, IMethodCollection
    {
        internal MethodRefDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;

        IMetadataDeclaration IMethodCollection.Parent => (IMetadataDeclaration) this.Owner;

        public IMethod GetMethod( string name, IMethodSignature signature, BindingOptions bindingOptions = BindingOptions.Default )
        {
            // DontThrowException is added so that a miss among existing references comes back as
            // null and the fallback below can run.
            IMethod method = MemberLookup.FindMethod( this.GetByName( name ), signature, bindingOptions | BindingOptions.DontThrowException, name, this.Owner );
            // The search stops here on a hit, when OnlyExisting forbids new references, or when
            // the owner is not a type and so has no definition to bind to.
            if ( method != null || (bindingOptions & BindingOptions.OnlyExisting) != 0 || !(this.Owner is IType owner) )
                return method ?? MemberLookup.NotFound<IMethod>( bindingOptions, "method", name, this.Owner );

            // A method that the module does not reference yet: bound to the type's definition, then referenced.
            MethodDefDeclaration definition = owner.GetTypeDefinition( bindingOptions )?.Methods.GetMethod( name, signature, bindingOptions | BindingOptions.DontThrowException ) as MethodDefDeclaration;
            // A found definition is turned into a method reference in the owner's module. A result
            // that is not a MethodDefDeclaration gives null from the as cast and counts as a miss.
            return definition != null ? owner.Module.GetMethodReference( owner, definition, bindingOptions ) : MemberLookup.NotFound<IMethod>( bindingOptions, "method", name, this.Owner );
        }

        IEnumerable<IMethod> IMethodCollection.GetByName( string name ) => this.GetByName( name );

        IEnumerator<IMethod> IEnumerable<IMethod>.GetEnumerator() => this.Cast<IMethod>().GetEnumerator();
    }

    public sealed class FieldRefDeclarationCollection : NonUniquelyNamedTokenOrderedDeclarationCollection<FieldRefDeclaration>, IFieldCollection
    {
        internal FieldRefDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;

        public IField GetField( string name, ITypeSignature type, BindingOptions bindingOptions = BindingOptions.Default )
        {
            foreach ( FieldRefDeclaration field in this.GetByName( name ) )
            {
                // Returns the first reference of the name whose type matches; a null or unknown
                // type matches any.
                if ( type == null || field.FieldType == null || MemberLookup.TypeMatches( field.FieldType, type ) )
                    return field;
            }

            // A field that the module does not reference yet: bound to the type's definition, then referenced.
            if ( (bindingOptions & BindingOptions.OnlyExisting) == 0 && this.Owner is IType owner )
                return owner.Module.FindField( owner, name, bindingOptions );

            return MemberLookup.NotFound<IField>( bindingOptions, "field", name, this.Owner );
        }

        /// <summary>
        /// Names are not unique in this collection, so the single-result view returns one entry of
        /// the name through GetOneByName.
        /// </summary>
        IField IFieldCollection.GetByName( string name ) => this.GetOneByName( name );

        IEnumerator<IField> IEnumerable<IField>.GetEnumerator() => this.Cast<IField>().GetEnumerator();
    }

    public sealed class AssemblyRefDeclarationCollection : NonUniquelyNamedTokenOrderedDeclarationCollection<AssemblyRefDeclaration>
    {
        internal AssemblyRefDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;
    }

    public sealed class ModuleRefDeclarationCollection : UniquelyNamedTokenOrderedDeclarationCollection<ModuleRefDeclaration>
    {
        internal ModuleRefDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;
    }

    public sealed class ManifestResourceDeclarationCollection : UniquelyNamedTokenOrderedDeclarationCollection<ManifestResourceDeclaration>
    {
        internal ManifestResourceDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;
    }

    public sealed class GenericParameterDeclarationCollection : OrdinalDeclarationCollection<GenericParameterDeclaration>
    {
        internal GenericParameterDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }
    }

    public sealed class InterfaceImplementationDeclarationCollection : TokenOrderedDeclarationCollection<InterfaceImplementationDeclaration>
    {
        internal InterfaceImplementationDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;

        /// <summary>
        /// Adds the implementation of an interface.
        /// </summary>
        public InterfaceImplementationDeclaration Add( ITypeSignature implementedInterface )
        {
            // A constructed interface (a generic instance) is named through its type specification in the module.
            IType interfaceType = implementedInterface as IType ?? ((IModuleElement) this.Owner).Module?.GetType( implementedInterface );
            InterfaceImplementationDeclaration implementation = new InterfaceImplementationDeclaration { ImplementedInterface = interfaceType };
            // The implementation is added to this collection before it is returned.
            this.Add( implementation );
            return implementation;
        }
    }

    public sealed class MethodImplementationDeclarationCollection : TokenOrderedDeclarationCollection<MethodImplementationDeclaration>
    {
        internal MethodImplementationDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;

        /// <summary>
        /// Adds a method that the parent method implements (overrides explicitly).
        /// </summary>
        public MethodImplementationDeclaration Add( IMethod implementedMethod )
        {
            // The new entry is added before it is returned, so callers get an item already owned
            // by the collection.
            MethodImplementationDeclaration implementation = new MethodImplementationDeclaration { ImplementedMethod = implementedMethod };
            this.Add( implementation );
            return implementation;
        }
    }

    public sealed class MethodSemanticDeclarationCollection : SimpleElementCollection<MethodSemanticDeclaration>
    {
        internal MethodSemanticDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        public MethodSemanticDeclaration GetBySemantic( MethodSemantics semantic )
        {
            // A linear scan that returns the first entry of the semantic, or null when there is
            // none.
            foreach ( MethodSemanticDeclaration member in this )
            {
                if ( member.Semantic == semantic )
                    return member;
            }

            return null;
        }

        /// <summary>
        /// Determines whether the collection has a method of the given semantic.
        /// </summary>
        public bool Contains( MethodSemantics semantic ) => this.GetBySemantic( semantic ) != null;

        public MethodSemanticDeclaration GetByMethod( MethodDefDeclaration method )
        {
            // Returns the first entry whose Method is the given method, or null.
            foreach ( MethodSemanticDeclaration member in this )
            {
                if ( member.Method == method )
                    return member;
            }

            return null;
        }
    }

    public sealed class MethodSpecDeclarationCollection : TokenOrderedDeclarationCollection<MethodSpecDeclaration>
    {
        internal MethodSpecDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;

        /// <summary>
        /// Gets the specification of the generic method with these arguments; when it has none and
        /// <paramref name="create"/> is set, makes one (weakly referenced: written where something uses it).
        /// </summary>
        public MethodSpecDeclaration GetGenericInstance( IList<ITypeSignature> genericArguments, bool create )
        {
            foreach ( MethodSpecDeclaration existing in this )
            {
                // A spec with a different number of arguments cannot match, so the element-wise
                // check is skipped.
                if ( existing.GenericArguments.Count != genericArguments.Count )
                    continue;

                bool same = true;
                // Compares arguments pairwise and stops at the first mismatch. Example: an
                // existing <int,string> against a request <int,object> matches at 0, fails at 1
                // and is passed over.
                for ( int i = 0; i < genericArguments.Count && same; i++ )
                    same = MemberLookup.TypeMatches( existing.GenericArguments[i], genericArguments[i] );

                if ( same )
                    return existing;
            }

            if ( !create )
                return null;

            MethodSpecDeclaration instance = new MethodSpecDeclaration();
            foreach ( ITypeSignature argument in genericArguments )
                instance.GenericArguments.Add( argument );

            // The new spec is marked weakly referenced before it is added to the collection.
            instance.InternalIsWeaklyReferenced = true;
            this.Add( instance );
            return instance;
        }
    }

    public sealed class PermissionSetDeclarationCollection : TokenOrderedDeclarationCollection<PermissionSetDeclaration>
    {
        internal PermissionSetDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;
    }

    public sealed class StandaloneSignatureDeclarationCollection : TokenOrderedDeclarationCollection<StandaloneSignatureDeclaration>
    {
        internal StandaloneSignatureDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;
    }

    public sealed partial class CustomAttributeDeclarationCollection : TokenOrderedDeclarationCollection<CustomAttributeDeclaration>
    {
        internal CustomAttributeDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;

        /// <summary>
        /// Enumerates the custom attributes whose constructor belongs to a type (or, with <paramref name="inherit"/>, to a
        /// type derived from it).
        /// </summary>
        public IEnumerator<CustomAttributeDeclaration> GetByTypeEnumerator( IType type, bool inherit = false )
        {
            // The iterator walks a ToArray copy taken at the first MoveNext, so changes to the
            // collection while callers enumerate do not break the loop.
            foreach ( CustomAttributeDeclaration attribute in this.ToArray() )
            {
                ITypeSignature attributeType = attribute.Constructor?.DeclaringType;
                // An attribute whose constructor or declaring type is not known is skipped.
                if ( attributeType == null )
                    continue;

                // With inherit, the attribute type is resolved to its definition without throwing.
                // A type that does not resolve to a TypeDefDeclaration can match only exactly.
                if ( MemberLookup.TypeMatches( attributeType, type ) ||
                     (inherit && attributeType.GetTypeDefinition( BindingOptions.DontThrowException ) is TypeDefDeclaration typeDef &&
                      typeDef.IsDerivedFrom( type )) )
                {
                    yield return attribute;
                }
            }
        }

        public CustomAttributeDeclaration GetOneByType( IType type )
        {
            IEnumerator<CustomAttributeDeclaration> enumerator = this.GetByTypeEnumerator( type );
            // Only the first match is produced, because the lazy enumerator stops after one
            // MoveNext; with no match the result is null.
            return enumerator.MoveNext() ? enumerator.Current : null;
        }

        public bool Contains( IType type ) => this.GetOneByType( type ) != null;
    }
}
