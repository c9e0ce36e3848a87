/*
 * A type seen both as a type signature and as a member, exposing its methods, its fields and its
 * TypeAttributes.
 */
using System.Reflection;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public interface IType : ITypeSignatureDeclaration, IMember
    {
        IMethodCollection Methods { get; }

        IFieldCollection Fields { get; }

        TypeAttributes Attributes { get; }


    }
}
