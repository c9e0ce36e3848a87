using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// The points where the declarations call the signature classes (generic maps, generic instances, constructed types,
    /// serialized values). Generic method instances wait for a method specification that is an <see cref="IMethod"/>:
    /// until then, what needs one reports a <see cref="BindingException"/>.
    /// </summary>
    internal static class DeclarationSignatures
    {
        private const string pending = "Generic method instances are not in this build yet: cannot {0}.";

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

        public static IMethod GetGenericMethodInstance( MethodDefDeclaration method, IList<ITypeSignature> genericArguments )
            => throw new BindingException( string.Format( pending, "instantiate the method " + method ) );

        public static IMethod GetGenericMethodInstance( MethodDefDeclaration method, GenericMap genericMap )
            => throw new BindingException( string.Format( pending, "instantiate the method " + method ) );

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

        public static IMethod FindMethodInstance( ModuleDeclaration module, MethodBase method, BindingOptions bindingOptions )
            => (bindingOptions & BindingOptions.DontThrowException) != 0 ? null : throw new BindingException( string.Format( pending, "find the method " + method ) );

        public static IMethod TranslateMethodInstance( ModuleDeclaration module, IMethod method, BindingOptions bindingOptions )
            => (bindingOptions & BindingOptions.DontThrowException) != 0 ? null : throw new BindingException( string.Format( pending, "translate the method " + method ) );
    }
}
