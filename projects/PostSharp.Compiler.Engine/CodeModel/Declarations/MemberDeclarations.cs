using System;
using System.Reflection;
using System.Text;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A field defined in a type.
    /// </summary>
    public sealed partial class FieldDefDeclaration : NamedMetadataDeclaration, IField, IRemovable, IWriteReflectionName
    {
        public FieldAttributes Attributes { get; set; }

        public ITypeSignature FieldType { get; set; }

        /// <summary>
        /// Gets or sets the offset of the field in an explicit layout (-1 when none).
        /// </summary>
        public int Offset { get; set; } = -1;

        /// <summary>
        /// Gets or sets the literal value of a constant field, or <c>null</c>.
        /// </summary>
        public SerializedValue LiteralValue { get; set; }

        /// <summary>
        /// Gets or sets the initial data of a field mapped to a data section (a field with an RVA), or <c>null</c>.
        /// </summary>
        public DataSectionDeclaration InitialValue { get; set; }

        /// <summary>
        /// Gets or sets how the field is marshalled to native code, or <c>null</c>.
        /// </summary>
        public MarshalType MarshalType { get; set; }

        public TypeDefDeclaration DeclaringType => this.Parent as TypeDefDeclaration;

        IType IMember.DeclaringType => this.DeclaringType;

        public bool IsStatic => (this.Attributes & FieldAttributes.Static) != 0;

        public bool IsConst => (this.Attributes & FieldAttributes.Literal) != 0;

        public bool IsReadOnly => (this.Attributes & FieldAttributes.InitOnly) != 0;

        public Visibility Visibility => NamedTypeHelper.GetVisibility( this.Attributes );

        public bool IsGenericDefinition => false;

        public bool IsGenericInstance => false;

        public bool ContainsGenericArguments() => false;

        public GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None )
            => this.DeclaringType?.GetGenericContext( options ) ?? DeclarationSignatures.EmptyMap;

        public FieldDefDeclaration GetFieldDefinition( BindingOptions bindingOptions = BindingOptions.Default ) => this;

        public IField TranslateField( ModuleDeclaration targetModule ) => targetModule == this.Module ? this : targetModule.FindField( this );

        public IField Translate( ModuleDeclaration targetModule ) => this.TranslateField( targetModule );

        internal override IModuleElement TranslateImpl( ModuleDeclaration targetModule ) => this.TranslateField( targetModule );

        public FieldInfo GetSystemField( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions = BindingOptions.Default )
        {
            Type declaringType = this.DeclaringType?.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );
            FieldInfo field = declaringType?.GetField( this.Name,
                                                       BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static |
                                                       BindingFlags.DeclaredOnly );
            return field ?? MemberLookup.NotFound<FieldInfo>( bindingOptions, "field", this.Name, declaringType );
        }

        public void Remove() => this.DeclaringType?.Fields.Remove( this );

        public override IType ParentType => this.DeclaringType;

        public override IMember ParentMember => this;

        public override TokenType GetTokenType() => TokenType.FieldDef;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.GetSystemField( genericTypeArguments, genericMethodArguments, bindingOptions );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options ) => this.WriteReflectionName( stringBuilder, options, NameMapper.Default );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            if ( this.DeclaringType != null )
            {
                this.DeclaringType.WriteReflectionName( stringBuilder, options & ~ReflectionNameOptions.UseAssemblyName, mapper );
                stringBuilder.Append( '.' );
            }

            stringBuilder.Append( (mapper ?? NameMapper.Default).GetName( this, options ) );
        }
    }

    /// <summary>
    /// A parameter of a method (or its return parameter, whose ordinal is -1).
    /// </summary>
    public sealed partial class ParameterDeclaration : NamedPositionedMetadataDeclaration, IWriteReflectionName
    {
        public ParameterDeclaration()
        {
        }

        public ParameterDeclaration( int ordinal, string name, ITypeSignature parameterType )
        {
            this.Ordinal = ordinal;
            this.Name = name;
            this.ParameterType = parameterType;
        }

        /// <summary>
        /// Creates the return parameter of a method (ordinal -1, no name).
        /// </summary>
        public static ParameterDeclaration CreateReturnParameter( ITypeSignature returnType ) => new ParameterDeclaration( -1, null, returnType );

        public ParameterAttributes Attributes { get; set; }

        public ITypeSignature ParameterType { get; set; }

        /// <summary>
        /// Gets or sets the default value of an optional parameter, or <c>null</c>.
        /// </summary>
        public SerializedValue DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets how the parameter is marshalled to native code, or <c>null</c>.
        /// </summary>
        public MarshalType MarshalType { get; set; }

        /// <summary>
        /// Gets the method of the parameter.
        /// </summary>
        public MethodDefDeclaration DeclaringMethod => this.Parent as MethodDefDeclaration;

        public bool IsReturnParameter => this.DeclaringMethod != null && this.DeclaringMethod.ReturnParameter == this;

        public bool IsOut => (this.Attributes & ParameterAttributes.Out) != 0;

        public override IType ParentType => this.DeclaringMethod?.DeclaringType;

        public override IMember ParentMember => this.DeclaringMethod;

        public override TokenType GetTokenType() => TokenType.ParamDef;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
        {
            MethodBase method = this.DeclaringMethod?.GetSystemMethod( genericTypeArguments, genericMethodArguments, bindingOptions );
            if ( method == null )
                return null;

            return this.IsReturnParameter ? ((MethodInfo) method).ReturnParameter : method.GetParameters()[this.Ordinal];
        }

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options ) => stringBuilder.Append( this.Name );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
            => stringBuilder.Append( (mapper ?? NameMapper.Default).GetName( this, options ) );

        /// <summary>
        /// Writes the name of the parameter as seen from <paramref name="declaringMethod"/>, a reference to its method
        /// in another module (the name of a parameter does not depend on the method it is seen from).
        /// </summary>
        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper, IMethod declaringMethod )
            => this.WriteReflectionName( stringBuilder, options, mapper );
    }

    /// <summary>
    /// A property or an event: a named group of methods with their semantics (getter, setter, adder, remover…).
    /// </summary>
    public abstract partial class MethodGroupDeclaration : NamedMetadataDeclaration, IMember, IWriteReflectionName, IRemovable
    {
        internal MethodGroupDeclaration()
        {
            this.Members = new MethodSemanticDeclarationCollection( this, "members" );
        }

        /// <summary>
        /// Gets the accessors of the group.
        /// </summary>
        public MethodSemanticDeclarationCollection Members { get; }

        /// <summary>
        /// Gets the type that declares the property or event.
        /// </summary>
        public new TypeDefDeclaration Parent => base.Parent as TypeDefDeclaration;

        public TypeDefDeclaration DeclaringType => this.Parent;

        IType IMember.DeclaringType => this.DeclaringType;

        /// <summary>
        /// Gets the accessor of a semantic, or <c>null</c>.
        /// </summary>
        public MethodDefDeclaration GetAccessor( MethodSemantics semantic ) => this.Members.GetBySemantic( semantic )?.Method;

        private MethodDefDeclaration AnyAccessor
        {
            get
            {
                foreach ( MethodSemanticDeclaration member in this.Members )
                {
                    if ( member.Method != null )
                        return member.Method;
                }

                return null;
            }
        }

        public bool IsStatic => this.AnyAccessor?.IsStatic ?? false;

        public Visibility Visibility => this.AnyAccessor?.Visibility ?? Visibility.Private;

        public override IType ParentType => this.DeclaringType;

        public override IMember ParentMember => this;

        public abstract void Remove();

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options ) => this.WriteReflectionName( stringBuilder, options, NameMapper.Default );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            if ( this.DeclaringType != null )
            {
                this.DeclaringType.WriteReflectionName( stringBuilder, options & ~ReflectionNameOptions.UseAssemblyName, mapper );
                stringBuilder.Append( '.' );
            }

            stringBuilder.Append( (mapper ?? NameMapper.Default).GetName( this, options ) );
        }
    }

    public sealed partial class PropertyDeclaration : MethodGroupDeclaration
    {
        public PropertyAttributes Attributes { get; set; }

        /// <summary>
        /// Gets or sets the type of the property.
        /// </summary>
        public ITypeSignature PropertyType { get; set; }

        /// <summary>
        /// Gets or sets the default value of the property, or <c>null</c>.
        /// </summary>
        public SerializedValue DefaultValue { get; set; }

        public MethodDefDeclaration Getter => this.GetAccessor( MethodSemantics.Getter );

        public MethodDefDeclaration Setter => this.GetAccessor( MethodSemantics.Setter );

        public override void Remove() => this.DeclaringType?.Properties.Remove( this );

        public override TokenType GetTokenType() => TokenType.Property;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.DeclaringType?.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions )
                   ?.GetProperty( this.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly );
    }

    public sealed partial class EventDeclaration : MethodGroupDeclaration
    {
        public EventAttributes Attributes { get; set; }

        /// <summary>
        /// Gets or sets the delegate type of the event.
        /// </summary>
        public ITypeSignature EventType { get; set; }

        public MethodDefDeclaration Adder => this.GetAccessor( MethodSemantics.AddOn );

        public MethodDefDeclaration Remover => this.GetAccessor( MethodSemantics.RemoveOn );

        public MethodDefDeclaration Raiser => this.GetAccessor( MethodSemantics.Fire );

        public override void Remove() => this.DeclaringType?.Events.Remove( this );

        public override TokenType GetTokenType() => TokenType.Event;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.DeclaringType?.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions )
                   ?.GetEvent( this.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly );
    }

    /// <summary>
    /// An accessor of a property or an event, with its semantic.
    /// </summary>
    public sealed partial class MethodSemanticDeclaration : Declaration
    {
        public MethodSemanticDeclaration()
        {
        }

        public MethodSemanticDeclaration( MethodSemantics semantic, MethodDefDeclaration method )
        {
            this.Semantic = semantic;
            this.Method = method;
        }

        private CustomAttributeDeclarationCollection customAttributes;

        public MethodSemantics Semantic { get; set; }

        /// <summary>
        /// Gets the custom attributes bound to the accessor in its property or event (metadata has no row for them: the
        /// collection of an accessor read from a module is empty; the introductions copy it).
        /// </summary>
        public CustomAttributeDeclarationCollection CustomAttributes
            => this.customAttributes ??= new CustomAttributeDeclarationCollection( this, "customAttributes" );

        public MethodDefDeclaration Method { get; set; }

        /// <summary>
        /// Gets the property or event of the accessor.
        /// </summary>
        public MethodGroupDeclaration Parent => base.Parent as MethodGroupDeclaration;
    }

    /// <summary>
    /// The implementation of an interface by a type.
    /// </summary>
    public sealed partial class InterfaceImplementationDeclaration : MetadataDeclaration
    {
        public IType ImplementedInterface { get; set; }

        public TypeDefDeclaration DeclaringType => this.Parent as TypeDefDeclaration;

        public override IType ParentType => this.DeclaringType;

        public override IMember ParentMember => this.DeclaringType;

        public override TokenType GetTokenType() => TokenType.InterfaceImpl;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.ImplementedInterface?.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );
    }

    /// <summary>
    /// An explicit override (<c>.override</c>): the parent method implements <see cref="ImplementedMethod"/>.
    /// </summary>
    public sealed partial class MethodImplementationDeclaration : MetadataDeclaration
    {
        public MethodDefDeclaration DeclaringMethod => this.Parent as MethodDefDeclaration;

        public IMethod ImplementedMethod { get; set; }

        public override IMember ParentMember => this.DeclaringMethod;

        public override IType ParentType => this.DeclaringMethod?.DeclaringType;

        public override TokenType GetTokenType() => TokenType.MethodImpl;

        // A MethodImpl row has no reflection object of its own; it stands for the method it implements.
        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.ImplementedMethod?.GetSystemMethod( genericTypeArguments, genericMethodArguments, bindingOptions );
    }

    /// <summary>
    /// A declarative security attribute set (its blob).
    /// </summary>
    public sealed partial class PermissionSetDeclaration : MetadataDeclaration
    {
        public System.Security.Permissions.SecurityAction SecurityAction { get; set; }

        /// <summary>
        /// Gets or sets the permission set blob.
        /// </summary>
        public byte[] Blob { get; set; }

        public override IType ParentType => this.Parent as IType ?? (this.Parent as IMember)?.DeclaringType;

        public override IMember ParentMember => this.Parent as IMember;

        public override TokenType GetTokenType() => TokenType.Permission;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions ) => null;
    }
}
