// PENDING: empty partial declarations of classes that the "sig" helper (GenericMap, SerializedValue,
// GenericParameterTypeSignature) and the "body" helper (MethodBodyDeclaration) write, so that the declarations compile
// before their code is in main. They declare no member. Delete this file when their classes are merged (or keep it if
// their classes are declared partial).
namespace PostSharp.Sdk.CodeModel
{
    public partial struct GenericMap
    {
    }

    public sealed partial class SerializedValue
    {
    }

    public sealed partial class MethodBodyDeclaration
    {
    }
}

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    public sealed partial class GenericParameterTypeSignature
    {
    }
}
