/*
 * Names what a standalone signature describes: locals, method, field or property.
 */
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    public enum StandaloneSignatureKind
    {
        LocalVariables,
        MethodSignature,
        FieldSignature,
        PropertySignature,
    }
}
