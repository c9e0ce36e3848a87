/*
 * ILocalStorage backed by a field of the state machine object rather than by a local variable.
 * Every access first loads argument 0, the instance in an instance method, and then reads the
 * field with ldfld, takes its address with ldflda, or writes it with stfld.
 */
using System;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    internal sealed class StateMachineLocalStorage : ILocalStorage
    {
        private readonly IField field;

        public StateMachineLocalStorage( IField field )
        {
            this.field = field;
        }

        public void EmitLoad( InstructionWriter writer )
        {
            writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
            writer.EmitInstructionField( OpCodeNumber.Ldfld, this.field );
        }

        public void EmitLoadAddress( InstructionWriter writer )
        {
            writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
            writer.EmitInstructionField( OpCodeNumber.Ldflda, this.field );
        }

        /// <summary>
        /// stfld needs the object reference beneath the value on the stack, so ldarg.0 must be
        /// emitted before the callback pushes the value.
        /// </summary>
        public void EmitStore( InstructionWriter writer, Action<InstructionWriter> emitLoadValue )
        {
            writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
            emitLoadValue( writer );
            writer.EmitInstructionField( OpCodeNumber.Stfld, this.field );
        }

        public ITypeSignature Type => this.field.FieldType;
    }
}
