using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary.Debug
{
    [System.Reflection.Obfuscation( Exclude = true )]
    internal interface IDebugLocalVariable : ICustomDebuggingInformationOwner
    {
        [System.Reflection.Obfuscation( Exclude = true )]
        string Name { get; }

        /// <summary>
        /// Gets a flag indicating whether this local variable, originally from a compiler-generated scope,
        /// is visible to end-users in the debugger.
        /// </summary>
        [System.Reflection.Obfuscation( Exclude = true )]
        bool IsDebuggerHidden { get; }

        [System.Reflection.Obfuscation( Exclude = true )]
        int Ordinal { get; }

        [System.Reflection.Obfuscation( Exclude = true )]
        ITypeSignature Type { get; }
    }
}
