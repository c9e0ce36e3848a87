/*
 * Describes a method that is not a state machine. The base gets the default kind and null for its
 * last argument. Every field, field-name and ImplementsPrototype member throws
 * NotSupportedException, and only the two prototype members return null.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Reflection;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    internal sealed class NullStateMachineInfo : StateMachineInfo
    {
        public NullStateMachineInfo(MethodDefDeclaration method) : base(default(StateMachineKind), method, null)
        {
        }

        /// <summary>
        /// Callers must check the kind before reading any field here, since each accessor throws
        /// instead of returning null.
        /// </summary>
        public override IField StateField => throw new System.NotSupportedException();

        public override FieldDefDeclaration InstanceField => throw new System.NotSupportedException();

        public override FieldDefDeclaration AsyncMethodBuilderField => throw new System.NotSupportedException();

        public override IField CurrentValueField => throw new System.NotSupportedException();

        internal override string InstanceFieldName => throw new System.NotSupportedException();

        internal override string GetParameterFieldName(ParameterDeclaration parameter) => throw new System.NotSupportedException();

        /// <summary>
        /// This throws even though the prototype members below return null, so it cannot be used to
        /// decide whether to call them.
        /// </summary>
        internal override bool ImplementsPrototype => throw new System.NotSupportedException();

        // A method that is no state machine has no prototype to clone, nor fields of one.
        internal override string GetPrototypeParameterFieldName(ParameterDeclaration parameter) => null;

        internal override MethodDefDeclaration GetPrototypeCloningMethod() => null;
    }
}
