/*
 * The common shape of type members: the declaring type, whether the member is static, its
 * visibility and its reflection name.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public interface IMember : IMetadataDeclaration, IWriteReflectionName, INamed
    {
        IType DeclaringType { get; }

        bool IsStatic { get; }

        Visibility Visibility { get; }




    }
}
