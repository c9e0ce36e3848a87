/*
 * A singleton provider that backs each requested local storage with a new local variable in the
 * given instruction block, named through the debugger special-name helper.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectInfrastructure
{
    public class LocalVariableStorageProvider : ILocalStorageProvider
    {
        /// <summary>
        /// The private constructor leaves GetInstance as the only way to obtain the provider.
        /// </summary>
        private LocalVariableStorageProvider() { }

        public static LocalVariableStorageProvider GetInstance() => instance;

        public ILocalStorage DefineLocalStorage(ITypeSignature type, InstructionBlock instructionBlock, string name = null, bool longLived = true) =>
            new LocalVariableStorage(instructionBlock.DefineLocalVariable(type, DebuggerSpecialNames.GetVariableSpecialName(instructionBlock.Domain, name, DebuggerSpecialVariableKind.ShortLived)));

        private static readonly LocalVariableStorageProvider instance = new LocalVariableStorageProvider();
    }
}
