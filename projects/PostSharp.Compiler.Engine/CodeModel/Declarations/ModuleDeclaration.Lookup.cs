using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    // Lookups of the module: a declaration of this module for a reflection object or for a declaration of another
    // module (creating the references it needs).
    public sealed partial class ModuleDeclaration
    {
        /// <summary>
        /// Gets a type definition of the module by name (<c>Ns.Outer+Inner</c>, <c>Ns.Outer/Inner</c>), or <c>null</c>.
        /// </summary>
        public TypeDefDeclaration FindTypeDefinition( string typeName )
        {
            int separator = typeName.IndexOfAny( new[] { '+', '/' } );
            TypeDefDeclaration topLevel = this.Types.GetByName( separator < 0 ? typeName : typeName.Substring( 0, separator ) );
            return separator < 0 || topLevel == null ? topLevel : topLevel.FindNestedType( typeName.Substring( separator + 1 ) );
        }

        /// <summary>
        /// Gets the reference of the module to an assembly, optionally creating it.
        /// </summary>
        public AssemblyRefDeclaration FindAssemblyRef( IAssemblyName assemblyName, bool create )
        {
            foreach ( AssemblyRefDeclaration assemblyRef in this.AssemblyRefs.GetByName( assemblyName.Name ) )
                return assemblyRef;

            if ( !create )
                return null;

            AssemblyRefDeclaration created = new AssemblyRefDeclaration
            {
                Name = assemblyName.Name, Version = assemblyName.Version, Culture = assemblyName.Culture
            };

            byte[] token = assemblyName.GetPublicKeyToken();
            if ( token != null && token.Length > 0 )
                created.SetPublicKeyToken( token );

            this.AssemblyRefs.Add( created );
            return created;
        }

        private bool IsOwnAssembly( IAssemblyName assemblyName )
            => assemblyName != null && this.Assembly != null && string.Equals( assemblyName.Name, this.Assembly.Name, StringComparison.OrdinalIgnoreCase );

        /// <summary>
        /// Gets the type of this module (a definition, or a reference it creates when needed) for a named type given by
        /// its assembly and its name (<c>Ns.Outer+Inner</c>).
        /// </summary>
        internal INamedType FindNamedTypeIn( IAssemblyName assemblyName, string typeName, BindingOptions bindingOptions )
        {
            if ( assemblyName == null || this.IsOwnAssembly( assemblyName ) )
            {
                TypeDefDeclaration typeDef = this.FindTypeDefinition( typeName );
                if ( typeDef != null || assemblyName != null )
                    return typeDef ?? MemberLookup.NotFound<INamedType>( bindingOptions, "type", typeName, this );
            }

            if ( assemblyName == null )
                return MemberLookup.NotFound<INamedType>( bindingOptions, "type", typeName, this );

            AssemblyRefDeclaration assemblyRef = this.FindAssemblyRef( assemblyName, (bindingOptions & BindingOptions.OnlyExisting) == 0 );
            if ( assemblyRef == null )
                return MemberLookup.NotFound<INamedType>( bindingOptions, "type", typeName, this );

            string[] path = typeName.Split( '+', '/' );
            TypeRefDeclaration typeRef = GetOrCreateTypeRef( assemblyRef.TypeRefs, path[0], bindingOptions );
            for ( int i = 1; i < path.Length && typeRef != null; i++ )
                typeRef = GetOrCreateTypeRef( typeRef.TypeRefs, path[i], bindingOptions );

            return typeRef ?? MemberLookup.NotFound<INamedType>( bindingOptions, "type", typeName, this );
        }

        private static TypeRefDeclaration GetOrCreateTypeRef( Collections.TypeRefDeclarationCollection typeRefs, string name, BindingOptions bindingOptions )
        {
            TypeRefDeclaration typeRef = typeRefs.GetByName( name );
            if ( typeRef == null && (bindingOptions & BindingOptions.OnlyExisting) == 0 )
            {
                typeRef = new TypeRefDeclaration { Name = name };
                typeRefs.Add( typeRef );
            }

            return typeRef;
        }

        /// <summary>
        /// Gets a named type by its name (<c>Ns.Outer+Inner</c>) and the name of its assembly: <c>null</c> for the module's
        /// own types, <c>mscorlib</c> for the core library whatever its name in the module's references.
        /// </summary>
        public INamedType FindNamedType( string typeName, string assemblyName, BindingOptions bindingOptions = BindingOptions.Default )
        {
            if ( assemblyName == null )
                return this.FindNamedTypeIn( null, typeName, bindingOptions );

            if ( string.Equals( assemblyName, "mscorlib", StringComparison.OrdinalIgnoreCase ) && !this.IsMscorlib &&
                 this.AssemblyRefs.GetOneByName( "mscorlib" ) == null )
            {
                // The core library under the name the module knows it by; the type must exist there.
                INamedType coreType = this.FindCoreType( typeName, true );
                return coreType ?? MemberLookup.NotFound<INamedType>( bindingOptions, "type", typeName, "the core library" );
            }

            return this.FindNamedTypeIn( AssemblyNameWrapper.GetWrapper( new AssemblyName( assemblyName ) ), typeName, bindingOptions );
        }

        /// <summary>
        /// Gets a type of the core library (<c>System.Int32</c>…) in the module: its definition in the core library
        /// itself, else a reference through the module's reference to the core library.
        /// </summary>
        internal INamedType FindCoreType( string typeName, bool mustExist = false )
        {
            if ( this.IsMscorlib )
                return this.FindTypeDefinition( typeName );

            AssemblyRefDeclaration coreLibrary = null;
            foreach ( AssemblyRefDeclaration assemblyRef in this.AssemblyRefs )
            {
                if ( assemblyRef.TypeRefs.GetByName( "System.Object" ) != null )
                {
                    coreLibrary = assemblyRef;
                    break;
                }

                if ( coreLibrary == null && assemblyRef.Name is "mscorlib" or "System.Runtime" or "netstandard" or "System.Private.CoreLib" )
                    coreLibrary = assemblyRef;
            }

            coreLibrary ??= this.FindAssemblyRef( AssemblyNameWrapper.GetWrapper( typeof(object).Assembly.GetName() ), true );
            if ( mustExist && coreLibrary.TypeRefs.GetByName( typeName ) == null &&
                 coreLibrary.GetAssemblyEnvelope( BindingOptions.DontThrowException )?.GetTypeDefinition( typeName, BindingOptions.DontThrowException ) == null )
                return null;

            return GetOrCreateTypeRef( coreLibrary.TypeRefs, typeName, BindingOptions.Default );
        }

        /// <summary>
        /// Gets the type of this module that stands for a reflection type.
        /// </summary>
        public ITypeSignature FindType( Type type, BindingOptions bindingOptions = BindingOptions.Default )
        {
            if ( type.HasElementType || type.IsGenericParameter || (type.IsGenericType && !type.IsGenericTypeDefinition) )
            {
                ITypeSignature constructed = DeclarationSignatures.FindConstructedType( this, type, bindingOptions );
                return (bindingOptions & BindingOptions.RequireIType) != 0 ? this.GetType( constructed ) : constructed;
            }

            // A type of the running core library stands for the type of the module's core library.
            if ( type.Assembly == typeof(object).Assembly && !this.IsMscorlib )
                return this.FindCoreType( type.FullName, true ) ?? MemberLookup.NotFound<ITypeSignature>( bindingOptions, "type", type.FullName, this );

            return this.FindNamedTypeIn( AssemblyNameWrapper.GetWrapper( type.Assembly.GetName() ), type.FullName, bindingOptions );
        }

        /// <summary>
        /// Gets the type of this module of a reflection name (<c>Ns.Type</c> or <c>Ns.Type, Assembly</c>); a name without
        /// assembly is looked for in the module, then in the core library.
        /// </summary>
        public ITypeSignature FindType( string typeName, BindingOptions bindingOptions = BindingOptions.Default )
        {
            int comma = typeName.IndexOf( ',' );
            if ( comma >= 0 )
            {
                AssemblyName assemblyName = new AssemblyName( typeName.Substring( comma + 1 ).Trim() );
                return this.FindNamedTypeIn( AssemblyNameWrapper.GetWrapper( assemblyName ), typeName.Substring( 0, comma ).Trim(), bindingOptions );
            }

            INamedType own = this.FindTypeDefinition( typeName );
            if ( own != null )
                return own;

            AssemblyName coreLibrary = typeof(object).Assembly.GetName();
            Type coreType = typeof(object).Assembly.GetType( typeName, false );
            if ( coreType != null )
                return this.FindNamedTypeIn( AssemblyNameWrapper.GetWrapper( coreLibrary ), typeName, bindingOptions );

            return MemberLookup.NotFound<ITypeSignature>( bindingOptions, "type", typeName, this );
        }

        /// <summary>
        /// Gets the type of this module of a type name in an assembly.
        /// </summary>
        public ITypeSignature FindType( AssemblyQualifiedTypeName typeName, BindingOptions bindingOptions = BindingOptions.Default )
            => this.FindNamedTypeIn( typeName.AssemblyName, typeName.TypeName, bindingOptions );

        /// <summary>
        /// Gets the type of this module that stands for a type signature of another module.
        /// </summary>
        public ITypeSignature FindType( ITypeSignature type, BindingOptions bindingOptions = BindingOptions.Default )
        {
            if ( type.Module == this )
                return type;

            if ( type is INamedType namedType && type.TypeSignatureElementKind is TypeSignatureElementKind.TypeDef or TypeSignatureElementKind.TypeRef )
                return this.FindNamedTypeIn( namedType.DeclaringAssembly, NamedTypeHelper.GetRuntimeName( namedType ), bindingOptions );

            return type.TranslateType( this );
        }

        /// <summary>
        /// Gets a type signature of this module as an <see cref="IType"/> (a type specification for a constructed type).
        /// </summary>
        public IType GetType( ITypeSignature type )
        {
            if ( type == null )
                return null;

            return type as IType ?? this.TypeSpecs.GetBySignature( type.Module == this ? type : type.TranslateType( this ) );
        }

        /// <summary>
        /// Gets the method of this module that stands for a reflection method.
        /// </summary>
        public IMethod FindMethod( MethodBase method, BindingOptions bindingOptions = BindingOptions.Default )
        {
            if ( method.IsGenericMethod && !method.IsGenericMethodDefinition )
                return DeclarationSignatures.FindMethodInstance( this, method, bindingOptions );

            IType declaringType = this.GetType( this.FindType( method.DeclaringType, bindingOptions ) );
            if ( declaringType == null )
                return null;

            if ( declaringType is TypeDefDeclaration typeDef )
            {
                foreach ( MethodDefDeclaration candidate in typeDef.Methods.GetByName( method.Name ) )
                {
                    if ( candidate.MetadataToken.Value == (uint) method.MetadataToken || this.ParametersMatch( candidate, method ) )
                        return candidate;
                }

                return MemberLookup.NotFound<IMethod>( bindingOptions, "method", method.Name, typeDef );
            }

            MethodDefDeclaration definition = this.Domain?.FindTypeDefinition( method.DeclaringType, BindingOptions.DontThrowException ) is { } declaringDef
                ? this.FindDefinitionOf( declaringDef, method )
                : null;

            return definition != null
                ? this.GetMethodReference( declaringType, definition, bindingOptions )
                : MemberLookup.NotFound<IMethod>( bindingOptions, "method", method.Name, declaringType );
        }

        private MethodDefDeclaration FindDefinitionOf( TypeDefDeclaration typeDef, MethodBase method )
        {
            // A method of a constructed generic type is matched as its generic type declares it.
            if ( method.DeclaringType is { IsGenericType: true, IsGenericTypeDefinition: false } )
                method = MethodBase.GetMethodFromHandle( method.MethodHandle, method.DeclaringType.GetGenericTypeDefinition().TypeHandle );

            foreach ( MethodDefDeclaration candidate in typeDef.Methods.GetByName( method.Name ) )
            {
                if ( this.ParametersMatch( candidate, method ) )
                    return candidate;
            }

            return null;
        }

        private bool ParametersMatch( MethodDefDeclaration candidate, MethodBase method )
        {
            ParameterInfo[] parameters = method.GetParameters();
            if ( parameters.Length != candidate.Parameters.Count || candidate.IsStatic != method.IsStatic )
                return false;

            for ( int i = 0; i < parameters.Length; i++ )
            {
                ITypeSignature parameterType = candidate.Parameters[i].ParameterType;
                Type expected = parameters[i].ParameterType;
                if ( parameterType == null )
                    return false;

                if ( expected.IsGenericParameter || expected.ContainsGenericParameters || expected.HasElementType )
                {
                    if ( parameterType.TypeSignatureElementKind is TypeSignatureElementKind.TypeDef or TypeSignatureElementKind.TypeRef )
                        return false;

                    continue;
                }

                if ( !(parameterType is INamedType || parameterType.TypeSignatureElementKind == TypeSignatureElementKind.Intrinsic) ||
                     parameterType.GetReflectionName() != expected.FullName )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the method of this module that stands for a method of another module.
        /// </summary>
        public IMethod FindMethod( IMethod method, BindingOptions bindingOptions = BindingOptions.Default )
        {
            if ( method.Module == this )
                return method;

            if ( method is MethodSpecDeclaration )
                return DeclarationSignatures.TranslateMethodInstance( this, method, bindingOptions );

            IType declaringType = this.GetType( this.FindType( method.DeclaringType, bindingOptions ) );
            if ( declaringType is TypeDefDeclaration typeDef )
                return typeDef.Methods.GetMethod( method.Name, method, bindingOptions );

            MethodDefDeclaration definition = method.GetMethodDefinition( BindingOptions.DontThrowException );
            return definition != null
                ? this.GetMethodReference( declaringType, definition, bindingOptions )
                : MemberLookup.NotFound<IMethod>( bindingOptions, "method", method.Name, declaringType );
        }

        /// <summary>
        /// Gets the first method of a name of a type (of this module), or <c>null</c>.
        /// </summary>
        public IGenericMethodDefinition FindMethod( INamedType type, string methodName, BindingOptions bindingOptions = BindingOptions.Default )
        {
            if ( type is TypeDefDeclaration typeDef && typeDef.Module == this )
                return typeDef.Methods.GetOneByName( methodName ) ?? MemberLookup.NotFound<IGenericMethodDefinition>( bindingOptions, "method", methodName, typeDef );

            MethodDefDeclaration definition = type.GetTypeDefinition( bindingOptions )?.Methods.GetOneByName( methodName );
            return definition != null
                ? (IGenericMethodDefinition) this.GetMethodReference( this.GetType( this.FindType( type, bindingOptions ) ), definition, bindingOptions )
                : MemberLookup.NotFound<IGenericMethodDefinition>( bindingOptions, "method", methodName, type );
        }

        /// <summary>
        /// Gets the first method of a name of a type given by its signature (a type reference or definition), or <c>null</c>.
        /// </summary>
        public IGenericMethodDefinition FindMethod( ITypeSignature type, string methodName, BindingOptions bindingOptions = BindingOptions.Default )
            => this.FindMethod( (INamedType) type, methodName, bindingOptions );

        /// <summary>
        /// Gets the method of a name and a number of parameters of a named type (without this overload, a named type and a
        /// count would bind to the overload taking binding options).
        /// </summary>
        public IGenericMethodDefinition FindMethod( INamedType type, string methodName, int parameterCount, BindingOptions bindingOptions = BindingOptions.Default )
            => this.FindMethod( (ITypeSignature) type, methodName, parameterCount, bindingOptions );

        /// <summary>
        /// Gets the method of a name and a number of parameters of a type (the first of them), or <c>null</c>.
        /// </summary>
        public IGenericMethodDefinition FindMethod( ITypeSignature type, string methodName, int parameterCount, BindingOptions bindingOptions = BindingOptions.Default )
        {
            TypeDefDeclaration typeDef = type.GetTypeDefinition( bindingOptions );
            MethodDefDeclaration definition = null;
            if ( typeDef != null )
            {
                foreach ( MethodDefDeclaration candidate in typeDef.Methods.GetByName( methodName ) )
                {
                    if ( candidate.Parameters.Count == parameterCount )
                    {
                        definition = candidate;
                        break;
                    }
                }
            }

            if ( definition == null )
                return MemberLookup.NotFound<IGenericMethodDefinition>( bindingOptions, "method", methodName, type );

            return typeDef.Module == this
                ? definition
                : (IGenericMethodDefinition) this.GetMethodReference( this.GetType( this.FindType( type, bindingOptions ) ), definition, bindingOptions );
        }

        /// <summary>
        /// Gets the first method of a name of a type that satisfies a predicate, or <c>null</c>.
        /// </summary>
        public IGenericMethodDefinition FindMethod( INamedType type, string methodName, Predicate<MethodDefDeclaration> predicate,
                                                    BindingOptions bindingOptions = BindingOptions.Default )
        {
            TypeDefDeclaration typeDef = type.GetTypeDefinition( bindingOptions );
            MethodDefDeclaration definition = null;
            if ( typeDef != null )
            {
                foreach ( MethodDefDeclaration candidate in typeDef.Methods.GetByName( methodName ) )
                {
                    if ( predicate( candidate ) )
                    {
                        definition = candidate;
                        break;
                    }
                }
            }

            if ( definition == null )
                return MemberLookup.NotFound<IGenericMethodDefinition>( bindingOptions, "method", methodName, type );

            return typeDef.Module == this
                ? definition
                : (IGenericMethodDefinition) this.GetMethodReference( this.GetType( this.FindType( type, bindingOptions ) ), definition, bindingOptions );
        }

        /// <summary>
        /// Gets (or creates) the reference of this module to a method definition of another module, in a declaring type
        /// of this module.
        /// </summary>
        internal IMethod GetMethodReference( IType declaringType, MethodDefDeclaration definition, BindingOptions bindingOptions )
        {
            Collections.MethodRefDeclarationCollection methodRefs = declaringType switch
            {
                TypeRefDeclaration typeRef => typeRef.MethodRefs,
                TypeSpecDeclaration typeSpec => typeSpec.MethodRefs,
                _ => null
            };

            if ( methodRefs == null )
                return MemberLookup.NotFound<IMethod>( bindingOptions, "method", definition.Name, declaringType );

            foreach ( MethodRefDeclaration existing in methodRefs.GetByName( definition.Name ) )
            {
                if ( MemberLookup.SignatureMatches( existing, definition ) )
                    return existing;
            }

            if ( (bindingOptions & BindingOptions.OnlyExisting) != 0 )
                return MemberLookup.NotFound<IMethod>( bindingOptions, "method", definition.Name, declaringType );

            MethodRefDeclaration methodRef = new MethodRefDeclaration
            {
                Name = definition.Name,
                CallingConvention = definition.CallingConvention,
                GenericParameterCount = definition.GenericParameterCount,
                ReturnType = definition.ReturnType?.TranslateType( this )
            };

            foreach ( ParameterDeclaration parameter in definition.Parameters )
                methodRef.ParameterTypes.Add( parameter.ParameterType.TranslateType( this ) );

            methodRefs.Add( methodRef );
            return methodRef;
        }

        /// <summary>
        /// Gets the field of this module that stands for a reflection field.
        /// </summary>
        public IField FindField( FieldInfo field, BindingOptions bindingOptions = BindingOptions.Default )
        {
            IType declaringType = this.GetType( this.FindType( field.DeclaringType, bindingOptions ) );
            return this.FindField( declaringType, field.Name, bindingOptions );
        }

        /// <summary>
        /// Gets the field of this module that stands for a field of another module.
        /// </summary>
        public IField FindField( IField field, BindingOptions bindingOptions = BindingOptions.Default )
        {
            if ( field.Module == this )
                return field;

            return this.FindField( this.GetType( this.FindType( field.DeclaringType, bindingOptions ) ), field.Name, bindingOptions );
        }

        /// <summary>
        /// Gets a field of a name of a type (of this module), creating the reference when the type is not defined here.
        /// </summary>
        public IField FindField( IType type, string fieldName, BindingOptions bindingOptions = BindingOptions.Default )
        {
            if ( type is TypeDefDeclaration typeDef && typeDef.Module == this )
                return typeDef.Fields.GetByName( fieldName ) ?? MemberLookup.NotFound<IField>( bindingOptions, "field", fieldName, typeDef );

            // A type of another module is referenced from this one (as FindMethod does).
            if ( type is TypeDefDeclaration foreignTypeDef )
                type = this.GetType( this.FindType( foreignTypeDef, bindingOptions ) );

            Collections.FieldRefDeclarationCollection fieldRefs = type switch
            {
                TypeRefDeclaration typeRef => typeRef.FieldRefs,
                TypeSpecDeclaration typeSpec => typeSpec.FieldRefs,
                _ => null
            };

            FieldDefDeclaration definition = type?.GetTypeDefinition( BindingOptions.DontThrowException )?.Fields.GetByName( fieldName );
            if ( fieldRefs == null || definition == null )
                return MemberLookup.NotFound<IField>( bindingOptions, "field", fieldName, type );

            FieldRefDeclaration fieldRef = fieldRefs.GetOneByName( fieldName );
            if ( fieldRef == null && (bindingOptions & BindingOptions.OnlyExisting) == 0 )
            {
                fieldRef = new FieldRefDeclaration { Name = fieldName, FieldType = definition.FieldType?.TranslateType( this ) };
                fieldRefs.Add( fieldRef );
            }

            return fieldRef ?? MemberLookup.NotFound<IField>( bindingOptions, "field", fieldName, type );
        }

        /// <summary>
        /// Finds the declaration of this module that stands for a reflection object (type, method, constructor, field,
        /// property, event, parameter, this module's assembly).
        /// </summary>
        public bool FindDeclaration( object reflectionObject, out MetadataDeclaration declaration, out TokenType tokenType )
            => this.FindDeclaration( reflectionObject, false, out declaration, out tokenType );

        public bool FindDeclaration( object reflectionObject, bool onlyDefinitions, out MetadataDeclaration declaration, out TokenType tokenType )
        {
            const BindingOptions options = BindingOptions.DontThrowException;
            declaration = null;
            switch ( reflectionObject )
            {
                case Type type:
                    declaration = this.FindType( type, options | BindingOptions.RequireIType ) as MetadataDeclaration;
                    break;
                case MethodBase method:
                    declaration = this.FindMethod( method, options ) as MetadataDeclaration;
                    break;
                case FieldInfo field:
                    declaration = this.FindField( field, options ) as MetadataDeclaration;
                    break;
                case PropertyInfo property:
                    declaration = this.FindTypeDefinitionOf( property.DeclaringType, onlyDefinitions )?.Properties.GetOneByName( property.Name );
                    break;
                case EventInfo @event:
                    declaration = this.FindTypeDefinitionOf( @event.DeclaringType, onlyDefinitions )?.Events.GetByName( @event.Name );
                    break;
                case ParameterInfo parameter:
                    if ( this.FindMethod( (MethodBase) parameter.Member, options ) is MethodDefDeclaration methodDef )
                        declaration = parameter.Position < 0 ? methodDef.ReturnParameter : methodDef.Parameters[parameter.Position];
                    break;
                case Assembly assembly:
                    declaration = assembly == this.AssemblyEnvelope?.GetSystemAssembly( options ) ? this.AssemblyManifest : null;
                    break;
            }

            if ( onlyDefinitions && declaration != null && declaration.Module != this )
                declaration = null;

            tokenType = declaration?.GetTokenType() ?? default;
            return declaration != null;
        }

        private TypeDefDeclaration FindTypeDefinitionOf( Type type, bool onlyDefinitions )
            => this.FindType( type, BindingOptions.DontThrowException )?.GetTypeDefinition( BindingOptions.DontThrowException ) is { } typeDef &&
               (!onlyDefinitions || typeDef.Module == this)
                ? typeDef
                : null;
    }
}
