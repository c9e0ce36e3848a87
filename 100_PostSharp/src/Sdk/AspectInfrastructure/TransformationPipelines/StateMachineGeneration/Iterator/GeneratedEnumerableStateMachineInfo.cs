/*
 * Describes a generated iterator state machine to the state-machine transformation. Its kind is
 * Iterator, and it exposes the current-value, state and is-disposing fields together with the name
 * of the field holding the instance. The members for async builders, per-parameter fields and
 * prototype cloning throw NotSupportedException, and ImplementsPrototype reports false. The
 * generated type keeps its arguments in a single Arguments field rather than in per-parameter
 * fields.
 */
using System;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Iterator
{
    class GeneratedEnumerableStateMachineInfo : StateMachineInfo
    {
        public GeneratedEnumerableStateMachineInfo(MethodDefDeclaration kickoffMethod, TypeDefDeclaration type, IField currentFieldInstance, string instanceFieldName, IField stateFieldInstance, IField isDisposingFieldInstance)
            : base(StateMachineKind.Iterator, kickoffMethod, type)
        {
            // The caller passes these fields already instantiated over the state machine's element
            // type.
            this.CurrentValueField = currentFieldInstance;
            this.InstanceFieldName = instanceFieldName;
            this.StateField = stateFieldInstance;
            this.IsDisposingField = isDisposingFieldInstance;
        }


        public override FieldDefDeclaration AsyncMethodBuilderField
        {
            get { throw new NotSupportedException("This is not an async state machine."); }
        }

        public override IField CurrentValueField { get; }

        internal override bool ImplementsPrototype
        {
            get { return false; }
        }

        internal override string InstanceFieldName { get; }

        internal override string GetParameterFieldName(ParameterDeclaration parameter)
        {
            throw new NotSupportedException();
        }

        internal override string GetPrototypeParameterFieldName(ParameterDeclaration parameter)
        {
            throw new NotSupportedException();
        }

        internal override MethodDefDeclaration GetPrototypeCloningMethod()
        {
            throw new NotSupportedException();
        }

        public override IField StateField { get; }
    }
}
