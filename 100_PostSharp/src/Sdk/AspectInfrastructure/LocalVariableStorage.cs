/*
 * Adapts a method-body local variable symbol to ILocalStorage by emitting ldloc, ldloca or stloc
 * on it. The static Convert overloads translate between symbol and storage in both directions and
 * pass null through unchanged. This lets callbacks written for LocalVariableSymbol run where
 * ILocalStorage is handed out.
 */
using PostSharp.Sdk.CodeModel;
using System;

namespace PostSharp.Sdk.AspectInfrastructure
{
    internal class LocalVariableStorage : ILocalStorage
    {
        public LocalVariableSymbol LocalVariable { get; private set; }

        public LocalVariableStorage(LocalVariableSymbol localVariable)
        {
            LocalVariable = localVariable;
        }

        public void EmitLoad(InstructionWriter writer)
        {
            writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, this.LocalVariable);
        }

        public void EmitLoadAddress(InstructionWriter writer)
        {
            writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, this.LocalVariable);
        }

        /// <summary>
        /// The callback pushes the value first, and stloc then pops it into the local.
        /// </summary>
        public void EmitStore(InstructionWriter writer, Action<InstructionWriter> emitLoadValue)
        {
            emitLoadValue(writer);
            writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, this.LocalVariable);
        }

        public ITypeSignature Type => LocalVariable.LocalVariable.Type;

        /// <summary>
        /// Only storage created by this class can be turned back into a symbol. Any other
        /// ILocalStorage, such as StateMachineLocalStorage, throws NotSupportedException.
        /// </summary>
        public static LocalVariableSymbol Convert(ILocalStorage local)
        {
            if (local == null)
                return null;

            if (!(local is LocalVariableStorage localVariable))
                throw new NotSupportedException();

            return localVariable.LocalVariable;
        }

        public static ILocalStorage Convert(LocalVariableSymbol symbol)
        {
            return symbol == null ? null : new LocalVariableStorage(symbol);
        }

        /// <summary>
        /// The conversion runs on each call of the returned delegate, so non-local storage only
        /// throws when the delegate is invoked, not when it is wrapped.
        /// </summary>
        public static Action<InstructionWriter, ILocalStorage>
            Convert( Action<InstructionWriter, LocalVariableSymbol> action )
        {
            return ( writer, local ) => action( writer, Convert( local ) );
        }
    }
}
