using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// The points where the declarations call the signature classes (generic maps, type and method instances, constructed
    /// types, serialized values).
    /// </summary>
    internal static class DeclarationSignatures
    {
        public static GenericMap EmptyMap => GenericMap.Empty;

        public static GenericMap GetIdentityMap( ModuleDeclaration module, GenericParameterDeclarationCollection typeParameters,
                                                 GenericParameterDeclarationCollection methodParameters )
            => new GenericMap( module, module.Cache.GetGenericParameterArray( typeParameters?.Count ?? 0, GenericParameterKind.Type ),
                               module.Cache.GetGenericParameterArray( methodParameters?.Count ?? 0, GenericParameterKind.Method ) );

        /// <summary>
        /// The generic context of a method instance: the type arguments of <paramref name="typeMap"/> and the method arguments.
        /// </summary>
        public static GenericMap GetMethodInstanceMap( ModuleDeclaration module, GenericMap typeMap, IList<ITypeSignature> methodArguments )
            => new GenericMap( module, typeMap, methodArguments );

        public static IType GetGenericTypeInstance( TypeDefDeclaration type, GenericMap genericMap )
            => type.IsGenericDefinition
                ? type.Module.TypeSpecs.GetBySignature( new GenericTypeInstanceTypeSignature( type, genericMap.GetGenericTypeParameters() ) )
                : type;

        /// <summary>
        /// Gets the method bound by <paramref name="genericMap"/>: a method of a generic type is referenced in the type
        /// instance (a method reference of a type specification), a generic method is instantiated (a method
        /// specification, <see cref="MethodSpecDeclarationCollection.GetGenericInstance"/>); the references and
        /// specifications are those of the module, made when missing.
        /// </summary>
        public static IMethod GetGenericMethodInstance( IGenericMethodDefinition method, GenericMap genericMap )
        {
            IGenericMethodDefinition genericMethod = method;

            if ( method is MethodDefDeclaration methodDef && methodDef.DeclaringType != null && methodDef.DeclaringType.IsGenericDefinition )
            {
                genericMethod = (IGenericMethodDefinition) methodDef.Module.GetMethodReference(
                    GetGenericTypeInstance( methodDef.DeclaringType, genericMap ), methodDef, BindingOptions.Default );
            }
            else if ( method is MethodRefDeclaration methodRef && methodRef.DeclaringType is TypeRefDeclaration typeRef && typeRef.IsGenericDefinition )
            {
                genericMethod = (IGenericMethodDefinition) methodRef.Module.GetMethodReference(
                    typeRef.GetGenericInstance( genericMap ), methodRef.GetMethodDefinition(), BindingOptions.Default );
            }

            int genericParameterCount = ( (IMethodSignature) method ).GenericParameterCount;
            if ( genericParameterCount == 0 )
            {
                return genericMethod;
            }

            IList<ITypeSignature> arguments = genericMap.GenericMethodParameterCount > 0
                ? genericMap.GetGenericMethodParameters()
                : method.Module.Cache.GetGenericParameterArray( genericParameterCount, GenericParameterKind.Method );

            return genericMethod.MethodSpecs.GetGenericInstance( arguments, true );
        }

        /// <summary>
        /// Gets the specification of a generic method (definition or reference) with the given arguments, made unless
        /// the options ask only for an existing one.
        /// </summary>
        private static IMethod GetMethodSpecification( IMethod genericMethod, IList<ITypeSignature> arguments, BindingOptions bindingOptions )
        {
            MethodSpecDeclaration specification = ( genericMethod as IGenericMethodDefinition )?.MethodSpecs
                .GetGenericInstance( arguments, ( bindingOptions & BindingOptions.OnlyExisting ) == 0 );

            return specification ?? MemberLookup.NotFound<IMethod>( bindingOptions, "generic method instance", genericMethod.Name, genericMethod.DeclaringType );
        }

        public static IMethodSignature MapMethodSignature( IMethodSignature signature, GenericMap genericMap )
            => signature.ReferencesAnyGenericArgument() ? new MethodSignature( signature ).MapGenericArguments( genericMap ) : signature;

        public static IMethodSignature TranslateMethodSignature( IMethodSignature signature, ModuleDeclaration targetModule )
            => signature.Module == targetModule ? signature : new MethodSignature( signature ).Translate( targetModule );

        public static GenericParameterTypeSignature GetGenericParameterReference( GenericParameterDeclaration parameter )
            => GenericParameterTypeSignature.GetInstance( parameter.Module, parameter.Ordinal, parameter.Kind );

        public static ITypeSignature TranslateGenericParameter( GenericParameterDeclaration parameter, ModuleDeclaration targetModule )
            => targetModule == parameter.Module ? parameter : GenericParameterTypeSignature.GetInstance( targetModule, parameter.Ordinal, parameter.Kind );

        public static ITypeSignature MapGenericParameter( GenericParameterDeclaration parameter, GenericMap genericMap )
            => parameter.GetReference().MapGenericArguments( genericMap );

        public static SerializedValue TranslateValue( SerializedValue value, ModuleDeclaration module )
            => value?.Translate( module );

        public static ITypeSignature FindConstructedType( ModuleDeclaration module, Type type, BindingOptions bindingOptions )
            => TypeSignature.ConstructType( module, type, bindingOptions ) ?? MemberLookup.NotFound<ITypeSignature>( bindingOptions, "type", type.FullName, module );

        /// <summary>
        /// Gets the instance of a generic method of the runtime (<c>M&lt;int&gt;</c>) in the module: the specification of the
        /// module's generic method with the module's types for the arguments.
        /// </summary>
        public static IMethod FindMethodInstance( ModuleDeclaration module, MethodBase method, BindingOptions bindingOptions )
        {
            IMethod genericMethod = module.FindMethod( ( (MethodInfo) method ).GetGenericMethodDefinition(), bindingOptions );
            if ( genericMethod == null )
            {
                return null;
            }

            Type[] runtimeArguments = method.GetGenericArguments();
            ITypeSignature[] arguments = new ITypeSignature[runtimeArguments.Length];
            for ( int i = 0; i < arguments.Length; i++ )
            {
                arguments[i] = module.FindType( runtimeArguments[i], bindingOptions );
                if ( arguments[i] == null )
                {
                    return null;
                }
            }

            return GetMethodSpecification( genericMethod, arguments, bindingOptions );
        }

        /// <summary>
        /// Gets the instance of a generic method of another module in the module: the module's generic method with the
        /// arguments translated.
        /// </summary>
        public static IMethod TranslateMethodInstance( ModuleDeclaration module, IMethod method, BindingOptions bindingOptions )
        {
            IMethod genericMethod = module.FindMethod( method.GetGenericMethod(), bindingOptions );
            if ( genericMethod == null || !( method is MethodSpecDeclaration specification ) )
            {
                return genericMethod;
            }

            IList<ITypeSignature> arguments = specification.GenericArguments;
            ITypeSignature[] translated = new ITypeSignature[arguments.Count];
            for ( int i = 0; i < translated.Length; i++ )
            {
                translated[i] = arguments[i].TranslateType( module );
            }

            return GetMethodSpecification( genericMethod, translated, bindingOptions );
        }
    }
}
