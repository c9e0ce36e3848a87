/*
 * Declares a try-pattern lookup that locates a member of an aspect type inside a target type.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    internal interface IMemberFinder
    {
        bool TryFindMember( TypeDefDeclaration targetType, ITypeSignature aspectType, ImportKind memberTypes, out GenericMemberReference location );
    }
}
