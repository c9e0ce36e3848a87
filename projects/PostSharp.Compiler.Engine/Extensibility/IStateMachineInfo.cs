using System;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    /// <summary>
    /// A state machine (async or iterator) and the method it implements: the one read from a compiled module
    /// (<see cref="StateMachineInfo"/>) or one the weaver generates.
    /// </summary>
    public interface IStateMachineInfo
    {
        StateMachineKind Kind { get; }

        MethodDefDeclaration PublicMethod { get; }

        MethodDefDeclaration MoveNextMethod { get; }

        TypeDefDeclaration StateMachineType { get; }

        bool StateMachineTypeIsValueType { get; }

        ITypeSignature AsyncResultType { get; }

        GenericMap PublicToMoveNextGenericMap { get; }

        IField StateField { get; }

        FieldDefDeclaration InstanceField { get; }

        FieldDefDeclaration AsyncMethodBuilderField { get; }

        IField CurrentValueField { get; }

        IField IsDisposingField { get; }

        bool IsDisposableStateMachine { get; }

        void AddStateResetHandler( Action<InstructionWriter, object> handler, object context );
    }
}
