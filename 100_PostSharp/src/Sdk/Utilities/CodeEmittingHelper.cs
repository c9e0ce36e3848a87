/*
 * Creates, inside a subclass, a virtual instance method that takes its name and access level from
 * a template method. Its return type is the template's, mapped through a generic map. It returns
 * the new empty root instruction block for the caller to fill with code.
 */
using System.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Utilities
{
    internal static class CodeEmittingHelper
    {
        public static InstructionBlock CreateOverrideMethod(
            TypeDefDeclaration subclass,
            IMethod templateMethod,
            GenericMap returnTypeMap
        )
        {
            MethodDefDeclaration newMethod = new MethodDefDeclaration();
            newMethod.Name = templateMethod.Name;
            // Only the access bits of the template's attributes are kept, combined with Virtual.
            newMethod.Attributes = MethodAttributes.Virtual |
                                   (templateMethod.Attributes & MethodAttributes.MemberAccessMask);
            newMethod.CallingConvention = CallingConvention.HasThis;

            subclass.Methods.Add(newMethod);
            newMethod.ReturnParameter =
                ParameterDeclaration.CreateReturnParameter(((IMethodSignature) templateMethod).ReturnType.MapGenericArguments(returnTypeMap));

            newMethod.MethodBody.RootInstructionBlock = newMethod.MethodBody.CreateInstructionBlock();

            return newMethod.MethodBody.RootInstructionBlock;
        }
    }
}
