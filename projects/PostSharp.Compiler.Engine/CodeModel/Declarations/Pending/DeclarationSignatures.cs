using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// PENDING (sig): the points where the declarations need the signature classes of the "sig" helper (generic maps,
    /// generic instances, constructed types, serialized values). Until those classes are in main, what needs them reports
    /// a <see cref="BindingException"/>; each method body becomes a call into the signature classes when they land.
    /// </summary>
    internal static class DeclarationSignatures
    {
        private const string pending = "The signature classes are not in this build yet: cannot {0}.";

        public static GenericMap EmptyMap => default;

        public static GenericMap GetIdentityMap( ModuleDeclaration module, GenericParameterDeclarationCollection typeParameters,
                                                 GenericParameterDeclarationCollection methodParameters )
            => default;

        /// <summary>
        /// The generic context of a method instance: <c>new GenericMap( module, typeMap, methodArguments )</c>.
        /// </summary>
        public static GenericMap GetMethodInstanceMap( ModuleDeclaration module, GenericMap typeMap, IList<ITypeSignature> methodArguments ) => default;

        public static IType GetGenericTypeInstance( TypeDefDeclaration type, GenericMap genericMap )
            => throw new BindingException( string.Format( pending, "instantiate the type " + type ) );

        public static IMethod GetGenericMethodInstance( IGenericMethodDefinition method, GenericMap genericMap )
            => throw new BindingException( string.Format( pending, "instantiate the method " + method ) );

        public static IMethodSignature MapMethodSignature( IMethodSignature signature, GenericMap genericMap )
            => signature.ReferencesAnyGenericArgument() ? throw new BindingException( string.Format( pending, "map a generic signature" ) ) : signature;

        public static IMethodSignature TranslateMethodSignature( IMethodSignature signature, ModuleDeclaration targetModule )
            => signature.Module == targetModule ? signature : throw new BindingException( string.Format( pending, "translate a method signature" ) );

        public static GenericParameterTypeSignature GetGenericParameterReference( GenericParameterDeclaration parameter )
            => throw new BindingException( string.Format( pending, "reference the generic parameter " + parameter.Name ) );

        public static ITypeSignature TranslateGenericParameter( GenericParameterDeclaration parameter, ModuleDeclaration targetModule )
            => targetModule == parameter.Module ? parameter : throw new BindingException( string.Format( pending, "translate the generic parameter " + parameter.Name ) );

        public static ITypeSignature MapGenericParameter( GenericParameterDeclaration parameter, GenericMap genericMap )
            => throw new BindingException( string.Format( pending, "map the generic parameter " + parameter.Name ) );

        public static SerializedValue TranslateValue( SerializedValue value, ModuleDeclaration module )
            => value == null ? null : throw new BindingException( string.Format( pending, "translate a serialized value" ) );

        public static ITypeSignature FindConstructedType( ModuleDeclaration module, Type type, BindingOptions bindingOptions )
            => (bindingOptions & BindingOptions.DontThrowException) != 0 ? null : throw new BindingException( string.Format( pending, "find the type " + type ) );

        public static IMethod FindMethodInstance( ModuleDeclaration module, MethodBase method, BindingOptions bindingOptions )
            => (bindingOptions & BindingOptions.DontThrowException) != 0 ? null : throw new BindingException( string.Format( pending, "find the method " + method ) );

        public static IMethod TranslateMethodInstance( ModuleDeclaration module, IMethod method, BindingOptions bindingOptions )
            => (bindingOptions & BindingOptions.DontThrowException) != 0 ? null : throw new BindingException( string.Format( pending, "translate the method " + method ) );
    }
}
