/*
 * Single shared provider that defines a new local variable in a given instruction block and wraps
 * it in a LocalVariableStorage.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectInfrastructure
{
    public class LocalVariableStorageProvider : ILocalStorageProvider
    {
        private LocalVariableStorageProvider()
        {
        }

        public static LocalVariableStorageProvider GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// The requested name is passed through DebuggerSpecialNames with the ShortLived kind
        /// before the variable is defined in the block.
        /// </summary>
        public ILocalStorage DefineLocalStorage( ITypeSignature type, InstructionBlock instructionBlock,
                                                 string name = null, bool longLived = true )
        {
            LocalVariableSymbol localVariable =
                instructionBlock.DefineLocalVariable( type,
                                                      DebuggerSpecialNames.GetVariableSpecialName( name, DebuggerSpecialVariableKind.ShortLived ) );

            return new LocalVariableStorage( localVariable );
        }

        /// <summary>
        /// The constructor is private, so this field, reached through GetInstance, is the only
        /// instance.
        /// </summary>
        private static readonly LocalVariableStorageProvider instance = new LocalVariableStorageProvider();
    }
}
