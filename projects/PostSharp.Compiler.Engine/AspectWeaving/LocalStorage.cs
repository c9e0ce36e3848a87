using System;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// A place where woven code keeps a value: a local variable (<see cref="LocalVariableStorage"/>) or, in a state
    /// machine, a field of the state machine (<see cref="StateMachineLocalStorage"/>).
    /// </summary>
    public interface ILocalStorage
    {
        void EmitLoad( InstructionWriter writer );

        void EmitLoadAddress( InstructionWriter writer );

        void EmitStore( InstructionWriter writer, Action<InstructionWriter> emitLoadValue );

        ITypeSignature Type { get; }
    }

    /// <summary>
    /// Defines <see cref="ILocalStorage"/>s in a method body.
    /// </summary>
    public interface ILocalStorageProvider
    {
        ILocalStorage DefineLocalStorage( ITypeSignature type, InstructionBlock instructionBlock, string name = null, bool longLived = true );
    }
}
