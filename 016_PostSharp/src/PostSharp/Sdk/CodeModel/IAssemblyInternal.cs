/*
 * Extends IAssembly with writing a reference through an ILWriter and comparing against another
 * IAssembly under BindingOptions.
 */
using PostSharp.Sdk.Binary;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    internal interface IAssemblyInternal : IAssembly
    {
        void WriteILReference( ILWriter writer );

        bool Equals(IAssembly assembly, PostSharp.Sdk.CodeModel.BindingOptions options);
    }
}
