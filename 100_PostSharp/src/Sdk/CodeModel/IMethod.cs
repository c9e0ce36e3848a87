/*
 * Describes a method as a member with a signature. It exposes its attributes, whether it is
 * virtual, abstract, sealed or new, conversion to a reflection MethodBase, and lookups of its
 * method definition, its generic method and its counterpart in another module.
 */
using System;
using System.Reflection;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public interface IMethod : IMember, IMethodSignature, IGeneric, IEquatable<IMethod>
    {
        /// <summary>
        /// The two arrays supply the generic arguments of the declaring type and of the method.
        /// </summary>
        MethodBase GetSystemMethod( System.Type[] genericTypeArguments, System.Type[] genericMethodArguments );

        MethodBase GetSystemMethod( System.Type[] genericTypeArguments, System.Type[] genericMethodArguments, BindingOptions bindingOptions );

        MethodDefDeclaration GetMethodDefinition();

        MethodDefDeclaration GetMethodDefinition( BindingOptions bindingOptions );

        MethodAttributes Attributes
        {
            get;
        }

        bool IsVirtual { get; }

        bool IsAbstract { get; }

        bool IsSealed { get; }


        bool IsNew { get; }

        IMethod TranslateMethod( ModuleDeclaration targetModule );

        IGenericMethodDefinition GetGenericMethod();
    }
}
