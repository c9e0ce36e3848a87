using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary.Debug
{
    [System.Reflection.Obfuscation( Exclude = true )]
    internal interface IDebugLocalConstant : ICustomDebuggingInformationOwner
    {
        [System.Reflection.Obfuscation( Exclude = true )]
        string Name { get; }

        [System.Reflection.Obfuscation( Exclude = true )]
        object Value { get; }

        /// <summary>
        /// Gets a <see cref="ITypeSignature"/> that represents the type of this local constant.
        /// </summary>
        [System.Reflection.Obfuscation( Exclude = true )]
        ITypeSignature Type { get; }
    }
}
