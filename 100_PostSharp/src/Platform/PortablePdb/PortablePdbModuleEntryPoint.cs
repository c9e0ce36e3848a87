/*
 * Records which method is the module's entry point; it has no kind GUID or serializer of its own.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Platform.PortablePdb
{
    class PortablePdbModuleEntryPoint : CustomDebuggingInformation
    {
        public PortablePdbModuleEntryPoint( MethodDefDeclaration entryPoint )
        {
            this.EntryPoint = entryPoint;
        }

        public MethodDefDeclaration EntryPoint { get; }
    }
}
