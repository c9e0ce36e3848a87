/*
 * Lets a method body element be assigned its parent element.
 */
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    internal interface IMethodBodyElementInternal
    {
        void SetParent(IMethodBodyElement parent);
    }
}
