/*
 * Models metadata reference rows as declarations: references to methods and fields of other types,
 * instantiations of generic methods, type specifications and standalone signatures. Method and
 * field references find their definition on demand by looking in the definition of their declaring
 * type, and keep the first match they find. Flags such as virtual or abstract are read from that
 * definition and come out as zero when nothing is found. Type specifications pass almost every
 * query on to the signature they wrap. Translation to another module returns the same object when
 * the module does not change. Reflection objects are built by first finding the definition and
 * then asking it for the matching System.Reflection member.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A reference to a member of another type (a MemberRef row); its parent is the type it belongs to.
    /// </summary>
    public abstract partial class MemberRefDeclaration : NamedMetadataDeclaration, IWriteReflectionName
    {
        /// <summary>
        /// The constructor is internal, so only types in the same assembly can derive from this
        /// class.
        /// </summary>
        internal MemberRefDeclaration()
        {
        }

        /// <summary>
        /// Gets the type (definition, reference or specification) or module reference the member belongs to.
        /// </summary>
        public IMemberRefResolutionScope DeclaringEntity => this.Parent as IMemberRefResolutionScope;

        /// <summary>
        /// A parent that is a type gives that type. A parent that is a method definition, as for a
        /// call site with a variable argument list, gives that method's declaring type. Any other
        /// parent, such as a module reference, gives null.
        /// </summary>
        public IType DeclaringType => this.Parent as IType ?? (this.Parent as MethodDefDeclaration)?.DeclaringType;

        public override IType ParentType => this.DeclaringType;

        /// <summary>
        /// Returns the reference itself when the concrete class implements IMember, and null
        /// otherwise.
        /// </summary>
        public override IMember ParentMember => this as IMember;

        public override TokenType GetTokenType() => TokenType.MemberRef;

        /// <summary>
        /// Always Public, whatever the visibility of the member that is referenced.
        /// </summary>
        public Visibility Visibility => Visibility.Public;

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options ) => this.WriteReflectionName( stringBuilder, options, NameMapper.Default );

        /// <summary>
        /// With a declaring type this writes the type's name, a dot, and then the mapped member
        /// name. For example, a type written as Ns.C and a mapped name Foo give Ns.C.Foo. Without a
        /// declaring type only the mapped name is written.
        /// </summary>
        public virtual void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            if ( this.DeclaringType != null )
            {
                // The assembly-name option is cleared here, so no assembly qualifier appears in
                // front of the member name.
                this.DeclaringType.WriteReflectionName( stringBuilder, options & ~ReflectionNameOptions.UseAssemblyName, mapper );
                stringBuilder.Append( '.' );
            }

            // A null mapper falls back to NameMapper.Default.
            stringBuilder.Append( (mapper ?? NameMapper.Default).GetName( this, options ) );
        }
    }

    /// <summary>
    /// A reference to a method: its name, its declaring type and its signature.
    /// </summary>
    public sealed partial class MethodRefDeclaration : MemberRefDeclaration, IMethod, IGenericMethodDefinition
    {
        /// <summary>
        /// Holds the parameter types in signature order. ParameterCount and GetParameterType both
        /// index into this list.
        /// </summary>
        private readonly List<ITypeSignature> parameterTypes = new List<ITypeSignature>();
        /// <summary>
        /// Caches the definition found by GetMethodDefinition. It stays null until a lookup
        /// succeeds, so each failed lookup is tried again on the next call.
        /// </summary>
        private MethodDefDeclaration resolved;

        public MethodRefDeclaration()
        {
            // The collection is created with this reference as its owner, so every instantiation
            // in it has this method reference as its parent.
            this.MethodSpecs = new MethodSpecDeclarationCollection( this, "methodSpecs" );
        }

        /// <summary>
        /// Gets the instances of the (generic) referenced method.
        /// </summary>
        public MethodSpecDeclarationCollection MethodSpecs { get; }

        public CallingConvention CallingConvention { get; set; }

        public ITypeSignature ReturnType { get; set; }

        /// <summary>
        /// Gets the parameter types of the signature.
        /// </summary>
        public IList<ITypeSignature> ParameterTypes => this.parameterTypes;

        public int GenericParameterCount { get; set; }

        public int ParameterCount => this.parameterTypes.Count;

        public ITypeSignature GetParameterType( int index ) => this.parameterTypes[index];

        /// <summary>
        /// Read from the HasThis bit of the calling convention rather than from the definition, so
        /// this property does not need the reference to be resolved.
        /// </summary>
        public bool IsStatic => (this.CallingConvention & CallingConvention.HasThis) == 0;

        /// <summary>
        /// Triggers resolution without throwing. When no definition is found the result is 0, so
        /// IsVirtual, IsAbstract, IsSealed and IsNew all read false.
        /// </summary>
        public MethodAttributes Attributes => this.GetMethodDefinition( BindingOptions.DontThrowException )?.Attributes ?? 0;

        public bool IsVirtual => (this.Attributes & MethodAttributes.Virtual) != 0;

        public bool IsAbstract => (this.Attributes & MethodAttributes.Abstract) != 0;

        public bool IsSealed => (this.Attributes & MethodAttributes.Final) != 0;

        public bool IsNew => (this.Attributes & MethodAttributes.NewSlot) != 0;

        /// <summary>
        /// For example, a reference with GenericParameterCount 1 whose declaring type is a generic
        /// instance is not a generic definition; IsGenericInstance is true for it instead.
        /// </summary>
        public bool IsGenericDefinition => this.GenericParameterCount > 0 && !(this.DeclaringType?.IsGenericInstance ?? false);

        public bool IsGenericInstance => this.DeclaringType?.IsGenericInstance ?? false;

        public bool ContainsGenericArguments() => this.DeclaringType?.ContainsGenericArguments() ?? false;

        public GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None )
            => this.DeclaringType?.GetGenericContext( options ) ?? DeclarationSignatures.EmptyMap;

        /// <summary>
        /// Stops at the first type that contains generic arguments, checking the return type first
        /// and then each parameter. A null return type is skipped.
        /// </summary>
        public bool ReferencesAnyGenericArgument()
        {
            if ( this.ReturnType != null && this.ReturnType.ContainsGenericArguments() )
                return true;

            foreach ( ITypeSignature parameterType in this.parameterTypes )
            {
                if ( parameterType.ContainsGenericArguments() )
                    return true;
            }

            return false;
        }

        public IMethodSignature MapGenericArguments( GenericMap genericMap ) => DeclarationSignatures.MapMethodSignature( this, genericMap );

        public IMethodSignature TranslateMethodSignature( ModuleDeclaration targetModule ) => DeclarationSignatures.TranslateMethodSignature( this, targetModule );

        /// <summary>
        /// Compares signatures only, honouring the calling convention. Names and declaring types
        /// are ignored here.
        /// </summary>
        public bool Equals( IMethodSignature other ) => other != null && MemberLookup.SignatureMatches( this, other, BindingOptions.RespectCallingConvention );

        /// <summary>
        /// Unlike the signature overload, this also requires the same name and a matching declaring
        /// type.
        /// </summary>
        public bool Equals( IMethod other )
            => ReferenceEquals( this, other ) ||
               (other != null && other.Name == this.Name && MemberLookup.TypeMatches( other.DeclaringType, this.DeclaringType ) &&
                MemberLookup.SignatureMatches( this, other, BindingOptions.RespectCallingConvention ));

        /// <summary>
        /// Resolves the reference to the method definition in the declaring type's definition.
        /// </summary>
        public MethodDefDeclaration GetMethodDefinition( BindingOptions bindingOptions )
        {
            // Returns the cached match, so after the first success no further lookup happens.
            if ( this.resolved != null )
                return this.resolved;

            // A reference for a call site with a variable argument list is scoped by the method it calls.
            if ( this.Parent is MethodDefDeclaration varargMethod )
                return this.resolved = varargMethod;

            // Finding the type definition never throws at this point. A failure falls through to
            // NotFound below, which receives the caller's own options.
            TypeDefDeclaration typeDef = this.DeclaringType?.GetTypeDefinition( bindingOptions | BindingOptions.DontThrowException );
            if ( typeDef != null )
            {
                // Overloads share a name, so each candidate is checked by signature and the first
                // match wins and is cached.
                foreach ( MethodDefDeclaration candidate in typeDef.Methods.GetByName( this.Name ) )
                {
                    if ( MemberLookup.SignatureMatches( candidate, this ) )
                    {
                        this.resolved = candidate;
                        return candidate;
                    }
                }
            }

            // What happens when there is no match is decided by NotFound together with
            // bindingOptions. Callers in this file that pass DontThrowException guard the result
            // with null checks.
            return MemberLookup.NotFound<MethodDefDeclaration>( bindingOptions, "method", this.Name, this.DeclaringType );
        }

        public MethodDefDeclaration GetMethodDefinition() => this.GetMethodDefinition( BindingOptions.Default );

        /// <summary>
        /// Returns itself when the target is the same module; otherwise it asks the target module
        /// to find an equivalent method.
        /// </summary>
        public IMethod TranslateMethod( ModuleDeclaration targetModule ) => targetModule == this.Module ? this : targetModule.FindMethod( this );

        public IMethod Translate( ModuleDeclaration targetModule ) => this.TranslateMethod( targetModule );

        internal override IModuleElement TranslateImpl( ModuleDeclaration targetModule ) => this.TranslateMethod( targetModule );

        /// <summary>
        /// Gets the generic method: the reference itself, unless it references a method of a generic type instance (then
        /// the method's definition).
        /// </summary>
        public IGenericMethodDefinition GetGenericMethod() => this.IsGenericInstance ? this.GetMethodDefinition( BindingOptions.DontThrowException ) : this;

        public MethodBase GetSystemMethod( Type[] genericTypeArguments, Type[] genericMethodArguments )
            => this.GetSystemMethod( genericTypeArguments, genericMethodArguments, BindingOptions.Default );

        /// <summary>
        /// The null-conditional call means a definition that resolves to null gives a null
        /// MethodBase instead of an exception.
        /// </summary>
        public MethodBase GetSystemMethod( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.GetMethodDefinition( bindingOptions )?.GetSystemMethod( genericTypeArguments, genericMethodArguments, bindingOptions );

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.GetSystemMethod( genericTypeArguments, genericMethodArguments, bindingOptions );
    }

    /// <summary>
    /// A reference to a field: its name, declaring type and type.
    /// </summary>
    public sealed partial class FieldRefDeclaration : MemberRefDeclaration, IField
    {
        /// <summary>
        /// Caches the resolved field in the same way as the method reference: a failed lookup
        /// stores null and is tried again later.
        /// </summary>
        private FieldDefDeclaration resolved;

        public ITypeSignature FieldType { get; set; }

        /// <summary>
        /// Read from the resolved field definition; the value is 0 when none is found, so IsStatic
        /// is then false.
        /// </summary>
        public FieldAttributes Attributes => this.GetFieldDefinition( BindingOptions.DontThrowException )?.Attributes ?? 0;

        public bool IsStatic => (this.Attributes & FieldAttributes.Static) != 0;

        /// <summary>
        /// A field cannot declare generic parameters, so this is always false.
        /// </summary>
        public bool IsGenericDefinition => false;

        public bool IsGenericInstance => this.DeclaringType?.IsGenericInstance ?? false;

        public bool ContainsGenericArguments() => this.DeclaringType?.ContainsGenericArguments() ?? false;

        public GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None )
            => this.DeclaringType?.GetGenericContext( options ) ?? DeclarationSignatures.EmptyMap;

        public FieldDefDeclaration GetFieldDefinition( BindingOptions bindingOptions = BindingOptions.Default )
        {
            if ( this.resolved != null )
                return this.resolved;

            // Fields are matched by name alone, without any check of the field type.
            this.resolved = this.DeclaringType?.GetTypeDefinition( bindingOptions | BindingOptions.DontThrowException )?.Fields.GetByName( this.Name );
            return this.resolved ?? MemberLookup.NotFound<FieldDefDeclaration>( bindingOptions, "field", this.Name, this.DeclaringType );
        }

        /// <summary>
        /// Returns itself for the same module; otherwise the target module finds the field.
        /// </summary>
        public IField TranslateField( ModuleDeclaration targetModule ) => targetModule == this.Module ? this : targetModule.FindField( this );

        internal override IModuleElement TranslateImpl( ModuleDeclaration targetModule ) => this.TranslateField( targetModule );

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.GetFieldDefinition( bindingOptions )?.GetSystemField( genericTypeArguments, genericMethodArguments, bindingOptions );
    }

    /// <summary>
    /// An instance of a generic method (a MethodSpec row): the generic method and its arguments.
    /// </summary>
    public sealed partial class MethodSpecDeclaration : MetadataDeclaration
    {
        /// <summary>
        /// Holds the generic arguments in order. Position i supplies the method's i-th generic
        /// parameter.
        /// </summary>
        private readonly List<ITypeSignature> genericArguments = new List<ITypeSignature>();

        public IList<ITypeSignature> GenericArguments => this.genericArguments;

        /// <summary>
        /// Gets the generic method (definition or reference) that the specification instantiates (its parent).
        /// </summary>
        public IGenericMethodDefinition GenericMethod => this.Parent as IGenericMethodDefinition;

        /// <summary>
        /// Gets the definition of the generic method the specification instantiates.
        /// </summary>
        public MethodDefDeclaration GetMethodDefinition( BindingOptions bindingOptions = BindingOptions.Default )
            => (this.Parent as IMethod)?.GetMethodDefinition( bindingOptions ) ?? MemberLookup.NotFound<MethodDefDeclaration>( bindingOptions, "method", "method specification", this.Parent );

        /// <summary>
        /// The declaring type of the generic method being instantiated, or null when the parent is
        /// not a member.
        /// </summary>
        public override IType ParentType => (this.Parent as IMember)?.DeclaringType;

        public override IMember ParentMember => this.Parent as IMember;

        public override TokenType GetTokenType() => TokenType.MethodSpec;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
        {
            // The parent method is turned into a reflection method first, within the same generic
            // context. Anything that is not a MethodInfo, such as a constructor, gives null here.
            MethodInfo method = (this.Parent as IMethod)?.GetSystemMethod( genericTypeArguments, genericMethodArguments, bindingOptions ) as MethodInfo;
            if ( method == null )
                return null;

            // Each generic argument is converted into a Type within the caller's generic context.
            // For example, a method M<T> with the argument int becomes M<int>. MakeGenericMethod
            // throws when the number of types does not match the method's generic parameters.
            Type[] arguments = new Type[this.genericArguments.Count];
            for ( int i = 0; i < arguments.Length; i++ )
                arguments[i] = this.genericArguments[i].GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );

            return method.MakeGenericMethod( arguments );
        }
    }

    /// <summary>
    /// A type specification (a TypeSpec row): a constructed type signature seen as a declaration.
    /// </summary>
    public sealed partial class TypeSpecDeclaration : MetadataDeclaration, IType, ITypeSignatureDeclaration, IMemberRefResolutionScope
    {
        /// <summary>
        /// Field and method references whose parent is this specification are kept here, for
        /// members of constructed types.
        /// </summary>
        public TypeSpecDeclaration()
        {
            this.FieldRefs = new FieldRefDeclarationCollection( this, "fieldRefs" );
            this.MethodRefs = new MethodRefDeclarationCollection( this, "methodRefs" );
        }

        /// <summary>
        /// Gets or sets the type signature.
        /// </summary>
        public ITypeSignature Signature { get; set; }

        public FieldRefDeclarationCollection FieldRefs { get; }

        public MethodRefDeclarationCollection MethodRefs { get; }

        /// <summary>
        /// When seen as an IType, the methods and fields of a type specification are its member
        /// references.
        /// </summary>
        IMethodCollection IType.Methods => this.MethodRefs;

        IFieldCollection IType.Fields => this.FieldRefs;

        /// <summary>
        /// Falls back to Class when the signature has no type definition that can be found.
        /// </summary>
        public TypeAttributes Attributes => this.GetTypeDefinition( BindingOptions.DontThrowException )?.Attributes ?? TypeAttributes.Class;

        public string Name
        {
            get
            {
                // The name is rebuilt on every call from the signature's reflection name, written
                // with no options. It is empty when there is no signature.
                StringBuilder builder = new StringBuilder();
                this.Signature?.WriteReflectionName( builder, ReflectionNameOptions.None );
                return builder.ToString();
            }
        }

        public IType DeclaringType => null;

        public bool IsStatic => false;

        /// <summary>
        /// Uses the visibility of the definition, and Public when none can be found.
        /// </summary>
        public Visibility Visibility => this.GetTypeDefinition( BindingOptions.DontThrowException )?.Visibility ?? Visibility.Public;

        public bool IsSealed => this.Signature?.IsSealed ?? false;

        public TypeSignatureElementKind TypeSignatureElementKind => TypeSignatureElementKind.TypeSpec;

        public bool? IsValueTypeSafe() => this.Signature?.IsValueTypeSafe();

        public bool IsGenericDefinition => false;

        public bool IsGenericInstance => this.Signature?.IsGenericInstance ?? false;

        public bool ContainsGenericArguments() => this.Signature?.ContainsGenericArguments() ?? false;

        public GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None )
            => this.Signature?.GetGenericContext( options ) ?? DeclarationSignatures.EmptyMap;

        public int? GetValueSize() => this.Signature?.GetValueSize();

        public Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments )
            => this.Signature?.GetSystemType( genericTypeArguments, genericMethodArguments );

        public Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.Signature?.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );

        public ITypeSignature MapGenericArguments( GenericMap genericMap ) => this.Signature?.MapGenericArguments( genericMap );

        public ITypeSignature GetNakedType( TypeNakingOptions options = TypeNakingOptions.Default ) => this.Signature?.GetNakedType( options );

        public ITypeSignature TranslateType( ModuleDeclaration targetModule )
            => targetModule == this.Module ? this : targetModule.TypeSpecs.GetBySignature( this.Signature.TranslateType( targetModule ) );

        internal override IModuleElement TranslateImpl( ModuleDeclaration targetModule ) => this.TranslateType( targetModule );

        public TypeDefDeclaration GetTypeDefinition( BindingOptions bindingOptions = BindingOptions.Default ) => this.Signature?.GetTypeDefinition( bindingOptions );

        /// <summary>
        /// A specification passed as the argument is unwrapped, so its signature is compared with
        /// this one directly. The result is false when this specification has no signature.
        /// </summary>
        public bool MatchesReference( ITypeSignature reference ) => this.Signature != null && this.Signature.MatchesReference( reference is TypeSpecDeclaration spec ? spec.Signature : reference );

        /// <summary>
        /// Gives 0 when there is no signature.
        /// </summary>
        public int GetCanonicalHashCode() => this.Signature?.GetCanonicalHashCode() ?? 0;

        /// <summary>
        /// Returns true at once for the same instance; otherwise it compares the signatures,
        /// unwrapping a specification passed as the argument.
        /// </summary>
        public bool Equals( ITypeSignature other )
            => ReferenceEquals( this, other ) || (this.Signature != null && this.Signature.Equals( other is TypeSpecDeclaration spec ? spec.Signature : other ));

        public void Visit( string role, Visitor<ITypeSignature> visitor ) => this.Signature?.Visit( role, visitor );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options ) => this.Signature?.WriteReflectionName( stringBuilder, options );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
            => this.Signature?.WriteReflectionName( stringBuilder, options, mapper );

        public override IType ParentType => null;

        public override IMember ParentMember => null;

        public override TokenType GetTokenType() => TokenType.TypeSpec;

        /// <summary>
        /// The reflection object of a type specification is the system type built from its
        /// signature.
        /// </summary>
        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );

        /// <summary>
        /// Gives the same text as Name.
        /// </summary>
        public override string ToString() => this.Name;
    }

    /// <summary>
    /// A standalone signature (a StandAloneSig row): local variables, or the signature of an indirect call.
    /// </summary>
    public abstract partial class StandaloneSignatureDeclaration : MetadataDeclaration
    {
        /// <summary>
        /// The kind is fixed when the object is built and exposed read-only through SignatureKind.
        /// </summary>
        internal StandaloneSignatureDeclaration( StandaloneSignatureKind signatureKind )
        {
            this.SignatureKind = signatureKind;
        }

        public StandaloneSignatureKind SignatureKind { get; }

        /// <summary>
        /// Writes the signature as IL text.
        /// </summary>
        internal abstract void WriteILReference( PostSharp.Sdk.Binary.ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options );

        public override IType ParentType => null;

        public override IMember ParentMember => null;

        public override TokenType GetTokenType() => TokenType.Signature;

        /// <summary>
        /// A standalone signature has no reflection object, so this always returns null.
        /// </summary>
        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions ) => null;
    }
}
