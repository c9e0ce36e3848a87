/*
 * Carries a method definition as custom debugging information, returning from GetEntryPoint the
 * same MethodDefDeclaration given to the constructor.
 */
using PostSharp.Sdk.CodeModel;

internal class EntryPointDebugInfo : CustomDebuggingInformation
{
    private readonly MethodDefDeclaration entryPoint;

    public EntryPointDebugInfo( MethodDefDeclaration entryPoint )
    {
        this.entryPoint = entryPoint;
    }

    public MethodDefDeclaration GetEntryPoint()
    {
        return this.entryPoint;
    }
}
