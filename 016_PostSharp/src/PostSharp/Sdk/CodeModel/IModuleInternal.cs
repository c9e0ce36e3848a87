/*
 * Extends IModule with writing a reference to itself through an ILWriter.
 */
using PostSharp.Sdk.Binary;

namespace PostSharp.Sdk.CodeModel
{
    internal interface IModuleInternal : IModule
    {
        void WriteILReference(ILWriter writer);
    }
}
