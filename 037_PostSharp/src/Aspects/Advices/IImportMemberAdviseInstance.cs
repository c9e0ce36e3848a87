/*
 * Adds the reflected member to the import-member advice properties it extends.
 */
using PostSharp.Reflection;

namespace PostSharp.Aspects.Advices
{
    internal interface IImportMemberAdviseInstance : IImportMemberAdviseProperties
    {
        System.Reflection.MemberInfo Member { get; }
    }
}
