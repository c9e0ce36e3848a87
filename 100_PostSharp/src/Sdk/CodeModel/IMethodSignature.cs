/*
 * Describes a method signature: the calling convention, the return type, the parameter types by
 * index and the generic parameter count. A signature can be remapped through a generic map or
 * moved to another module.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    public interface IMethodSignature : IModuleElement, IEquatable<IMethodSignature>
    {
        /// <summary>
        /// The low four bits hold the convention itself, and the higher bits hold HasThis,
        /// ExplicitThis and Generic.
        /// </summary>
        CallingConvention CallingConvention { get; }

        int ParameterCount { get; }


        ITypeSignature GetParameterType( int index );


        ITypeSignature ReturnType { get; }


#pragma warning disable HeuristicalLifeCycle
        bool ReferencesAnyGenericArgument();
#pragma warning restore HeuristicalLifeCycle


        IMethodSignature MapGenericArguments( GenericMap genericMap );


        IMethodSignature TranslateMethodSignature( ModuleDeclaration targetModule );


        int GenericParameterCount { get; }
    }
}
