using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A method defined in a type: its signature (return parameter, parameters, generic parameters), attributes and body.
    /// The body is read from the module when first asked for.
    /// </summary>
    public sealed partial class MethodDefDeclaration : NamedMetadataDeclaration, IMethod, IGenericMethodDefinition, IGenericDefinitionDefinition,
                                                        ISecurable, IRemovable
    {
        private ParameterDeclaration returnParameter;
        private MethodBodyDeclaration methodBody;
        private bool methodBodyLoaded;

        public MethodDefDeclaration()
        {
            this.Parameters = new ParameterDeclarationCollection( this, "parameters" );
            this.GenericParameters = new GenericParameterDeclarationCollection( this, "genericParameters" );
            this.MethodSpecs = new MethodSpecDeclarationCollection( this, "methodSpecs" );
            this.PermissionSets = new PermissionSetDeclarationCollection( this, "permissionSets" );
            this.InterfaceImplementations = new MethodImplementationDeclarationCollection( this, "interfaceImplementations" );
        }

        public MethodAttributes Attributes { get; set; }

        public MethodImplAttributes ImplementationAttributes { get; set; }

        public CallingConvention CallingConvention { get; set; }

        /// <summary>
        /// Gets the type that defines the method.
        /// </summary>
        public TypeDefDeclaration DeclaringType => this.Parent as TypeDefDeclaration;

        IType IMember.DeclaringType => this.DeclaringType;

        public ParameterDeclarationCollection Parameters { get; }

        public GenericParameterDeclarationCollection GenericParameters { get; }

        public MethodSpecDeclarationCollection MethodSpecs { get; }

        public PermissionSetDeclarationCollection PermissionSets { get; }

        /// <summary>
        /// Gets the explicit implementations (<c>.override</c>) whose body is this method.
        /// </summary>
        public MethodImplementationDeclarationCollection InterfaceImplementations { get; }

        /// <summary>
        /// Gets or sets the P/Invoke information of the method, or <c>null</c>.
        /// </summary>
        public PInvokeMap PInvokeMap { get; set; }

        /// <summary>
        /// Gets or sets the return parameter (its type is the return type).
        /// </summary>
        public ParameterDeclaration ReturnParameter
        {
            get => this.returnParameter;
            set
            {
                this.returnParameter = value;
                value?.SetParent( this, "returnParameter" );
            }
        }

        /// <summary>
        /// Gets or sets the relative virtual address of the body in the file the method was read from (0 when none).
        /// </summary>
        internal int BodyRva { get; set; }

        /// <summary>
        /// Gets or sets the body of the method; a method read from a file gets its body from the module's reader when
        /// first asked for, another method whose attributes allow a body an empty body.
        /// </summary>
        public MethodBodyDeclaration MethodBody
        {
            get
            {
                if ( !this.methodBodyLoaded )
                {
                    this.methodBodyLoaded = true;
                    if ( this.BodyRva != 0 && this.Module?.ModuleReader != null )
                        this.SetMethodBody( this.Module.ModuleReader.ReadMethodBody( this ) );
                    else if ( this.BodyRva == 0 && this.MayHaveBody )
                        this.SetMethodBody( new MethodBodyDeclaration() );
                }

                return this.methodBody;
            }
            set
            {
                this.methodBodyLoaded = true;
                this.SetMethodBody( value );
            }
        }

        private void SetMethodBody( MethodBodyDeclaration value )
        {
            // The body that the method leaves may be given to another method.
            if ( (object) this.methodBody is Element previous && !ReferenceEquals( this.methodBody, value ) && previous.Parent == this )
                previous.ClearParent( false );

            this.methodBody = value;
            if ( (object) value is Element element )
                element.SetParent( this, "methodBody" );
        }

        /// <summary>
        /// Determines whether the method has a body (it is neither abstract, nor runtime-implemented, nor P/Invoke); before
        /// its body is asked for, a method read from a file has one where the file gives it one (not an <c>extern</c>
        /// method), a new method has one.
        /// </summary>
        public bool HasBody => this.MayHaveBody && (this.methodBodyLoaded ? this.methodBody != null : this.BodyRva != 0 || !this.IsOriginal);

        /// <summary>
        /// Determines whether the attributes of the method allow a body.
        /// </summary>
        public bool MayHaveBody
            => (this.Attributes & (MethodAttributes.Abstract | MethodAttributes.PinvokeImpl)) == 0 &&
               (this.ImplementationAttributes & (MethodImplAttributes.Runtime | MethodImplAttributes.InternalCall | MethodImplAttributes.Native)) == 0;

        public bool IsStatic => (this.Attributes & MethodAttributes.Static) != 0;

        public bool IsVirtual => (this.Attributes & MethodAttributes.Virtual) != 0;

        public bool IsAbstract => (this.Attributes & MethodAttributes.Abstract) != 0;

        public bool IsSealed => (this.Attributes & MethodAttributes.Final) != 0;

        public bool IsNew => (this.Attributes & MethodAttributes.NewSlot) != 0;

        public Visibility Visibility => NamedTypeHelper.GetVisibility( this.Attributes );

        #region Signature

        public ITypeSignature ReturnType => this.returnParameter?.ParameterType;

        public int ParameterCount => this.Parameters.Count;

        public ITypeSignature GetParameterType( int index ) => this.Parameters[index].ParameterType;

        public int GenericParameterCount => this.GenericParameters.Count;

        public bool ReferencesAnyGenericArgument()
        {
            if ( this.ReturnType != null && this.ReturnType.ContainsGenericArguments() )
                return true;

            foreach ( ParameterDeclaration parameter in this.Parameters )
            {
                if ( parameter.ParameterType != null && parameter.ParameterType.ContainsGenericArguments() )
                    return true;
            }

            return false;
        }

        public IMethodSignature MapGenericArguments( GenericMap genericMap ) => DeclarationSignatures.MapMethodSignature( this, genericMap );

        public IMethodSignature TranslateMethodSignature( ModuleDeclaration targetModule ) => DeclarationSignatures.TranslateMethodSignature( this, targetModule );

        public bool Equals( IMethodSignature other ) => other != null && MemberLookup.SignatureMatches( this, other, BindingOptions.RespectCallingConvention );

        public bool Equals( IMethod other ) => ReferenceEquals( this, other ) || (other != null && other.GetMethodDefinition( BindingOptions.DontThrowException ) == this &&
                                                                                   !other.IsGenericInstance);

        #endregion

        #region Generic

        public bool IsGenericDefinition => this.GenericParameters.Count > 0;

        public bool IsGenericInstance => false;

        public bool ContainsGenericArguments() => false;

        public IGenericParameter GetGenericParameter( int ordinal ) => this.GenericParameters[ordinal];

        public GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None )
            => this.IsGenericDefinition || (this.DeclaringType?.IsGenericDefinition ?? false)
                ? DeclarationSignatures.GetIdentityMap( this.Module, this.DeclaringType?.GenericParameters, this.GenericParameters )
                : DeclarationSignatures.EmptyMap;

        public IMethod GetGenericInstance( IList<ITypeSignature> genericArguments, BindingOptions bindingOptions )
            => this.MethodSpecs.GetGenericInstance( genericArguments, true );

        public IMethod GetGenericInstance( GenericMap genericMap ) => DeclarationSignatures.GetGenericMethodInstance( this, genericMap );

        public IGenericMethodDefinition GetGenericMethod() => this;

        #endregion

        public MethodDefDeclaration GetMethodDefinition() => this;

        public MethodDefDeclaration GetMethodDefinition( BindingOptions bindingOptions ) => this;

        public IMethod TranslateMethod( ModuleDeclaration targetModule ) => targetModule == this.Module ? this : targetModule.FindMethod( this );

        /// <summary>
        /// Gets the method of another module that stands for this one (a reference to it).
        /// </summary>
        public IMethod Translate( ModuleDeclaration targetModule ) => this.TranslateMethod( targetModule );

        internal override IModuleElement TranslateImpl( ModuleDeclaration targetModule ) => this.TranslateMethod( targetModule );

        /// <summary>
        /// Gets the reflection method of the definition itself (generic arguments not bound).
        /// </summary>
        public MethodBase GetSystemMethod() => this.GetSystemMethod( null, null, BindingOptions.Default );

        public MethodBase GetSystemMethod( Type[] genericTypeArguments, Type[] genericMethodArguments )
            => this.GetSystemMethod( genericTypeArguments, genericMethodArguments, BindingOptions.Default );

        public MethodBase GetSystemMethod( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
        {
            Type declaringType = this.DeclaringType?.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );
            if ( declaringType == null )
                return null;

            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            IEnumerable<MethodBase> candidates = this.Name == ".ctor" || this.Name == ".cctor"
                ? declaringType.GetConstructors( all )
                : declaringType.GetMethods( all );

            foreach ( MethodBase candidate in candidates )
            {
                if ( candidate.Name == this.Name && candidate.MetadataToken == (int) this.MetadataToken.Value )
                    return candidate;
            }

            return MemberLookup.NotFound<MethodBase>( bindingOptions, "method", this.Name, declaringType );
        }

        /// <summary>
        /// Gets the property or event whose accessor the method is, or <c>null</c>.
        /// </summary>
        public MethodGroupDeclaration FindParentMethodGroup()
        {
            TypeDefDeclaration declaringType = this.DeclaringType;
            if ( declaringType == null || (this.Attributes & MethodAttributes.SpecialName) == 0 )
                return null;

            foreach ( PropertyDeclaration property in declaringType.Properties )
            {
                if ( property.Members.GetByMethod( this ) != null )
                    return property;
            }

            foreach ( EventDeclaration @event in declaringType.Events )
            {
                if ( @event.Members.GetByMethod( this ) != null )
                    return @event;
            }

            return null;
        }

        public void Remove() => this.DeclaringType?.Methods.Remove( this );

        public override IType ParentType => this.DeclaringType;

        public override IMember ParentMember => this;

        public override TokenType GetTokenType() => TokenType.MethodDef;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.GetSystemMethod( genericTypeArguments, genericMethodArguments, bindingOptions );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options )
            => this.WriteReflectionName( stringBuilder, options, NameMapper.Default );

        /// <summary>
        /// Writes <c>Ns.Type.Method(ParameterType, …)</c>.
        /// </summary>
        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            if ( this.DeclaringType != null )
            {
                this.DeclaringType.WriteReflectionName( stringBuilder, options & ~ReflectionNameOptions.UseAssemblyName, mapper );
                stringBuilder.Append( '.' );
            }

            stringBuilder.Append( (mapper ?? NameMapper.Default).GetName( this, options ) );
            if ( this.GenericParameters.Count > 0 )
                stringBuilder.Append( "``" ).Append( this.GenericParameters.Count );

            stringBuilder.Append( '(' );
            for ( int i = 0; i < this.Parameters.Count; i++ )
            {
                if ( i > 0 )
                    stringBuilder.Append( (options & ReflectionNameOptions.XmlDocSkipParameterSpaces) != 0 ? "," : ", " );
                this.Parameters[i].ParameterType?.WriteReflectionName( stringBuilder, options | ReflectionNameOptions.MethodParameterContext, mapper );
            }

            stringBuilder.Append( ')' );
        }
    }

    /// <summary>
    /// P/Invoke information of a method (the native entry point it calls).
    /// </summary>
    public sealed class PInvokeMap
    {
        public PInvokeAttributes Attributes { get; set; }

        public string MethodName { get; set; }

        public ModuleRefDeclaration Module { get; set; }
    }
}
