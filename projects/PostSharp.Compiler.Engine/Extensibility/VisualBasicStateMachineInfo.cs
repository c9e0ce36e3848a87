using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    /// <summary>
    /// The state machines that the Visual Basic compiler makes (<c>VB$StateMachine_…</c> types): state in <c>$State</c>,
    /// the enclosing instance in <c>$VB$Me</c>, parameters in <c>$VB$Local_</c> fields.
    /// </summary>
    internal abstract class VisualBasicStateMachineInfo : StateMachineInfo
    {
        internal const string StateMachineStateFieldName = "$State";
        internal const string StateMachineInstanceFieldName = "$VB$Me";
        internal const string StateMachineBuilderFieldName = "$Builder";
        internal const string StateMachineCurrentFieldName = "$Current";
        internal const string ParameterFieldPrefix = "$VB$Local_";

        protected VisualBasicStateMachineInfo( StateMachineKind kind, MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineTypeDef )
            : base( kind, publicMethod, stateMachineTypeDef )
        {
        }

        public override IField StateField => GenericHelper.GetCanonicalGenericInstance( this.StateMachineType.Fields.GetByName( StateMachineStateFieldName ) );

        internal override string InstanceFieldName => StateMachineInstanceFieldName;

        internal override string GetParameterFieldName( ParameterDeclaration parameter ) => ParameterFieldPrefix + parameter.Name;
    }

    /// <summary>
    /// A Visual Basic iterator; one that returns an enumerable keeps its parameters in <c>$P_</c> prototype fields that
    /// <c>GetEnumerator</c> copies.
    /// </summary>
    internal sealed class VisualBasicIteratorStateMachineInfo : VisualBasicStateMachineInfo
    {
        internal const string PrototypeFieldPrefix = "$P_";

        private readonly bool isEnumerable;

        internal VisualBasicIteratorStateMachineInfo( StateMachineKind kind, MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineTypeDef, bool isEnumerable )
            : base( kind, publicMethod, stateMachineTypeDef )
        {
            this.isEnumerable = isEnumerable;
        }

        // An iterator has no method builder.
        public override FieldDefDeclaration AsyncMethodBuilderField => null;

        public override IField CurrentValueField => GenericHelper.GetCanonicalGenericInstance( this.StateMachineType.Fields.GetByName( StateMachineCurrentFieldName ) );

        internal override bool ImplementsPrototype => this.isEnumerable;

        internal override string GetPrototypeParameterFieldName( ParameterDeclaration parameter ) => PrototypeFieldPrefix + parameter.Name;

        internal override MethodDefDeclaration GetPrototypeCloningMethod()
            => this.isEnumerable ? this.StateMachineType.Methods.GetOneByName( "GetEnumerator" ) : null;
    }

    /// <summary>
    /// A Visual Basic async method: its builder is in <c>$Builder</c>; it has no current value and no prototype.
    /// </summary>
    internal sealed class VisualBasicAsyncStateMachineInfo : VisualBasicStateMachineInfo
    {
        internal VisualBasicAsyncStateMachineInfo( StateMachineKind kind, MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineTypeDef )
            : base( kind, publicMethod, stateMachineTypeDef )
        {
        }

        public override FieldDefDeclaration AsyncMethodBuilderField => this.StateMachineType.Fields.GetByName( StateMachineBuilderFieldName );

        public override IField CurrentValueField => null;

        internal override bool ImplementsPrototype => false;

        internal override string GetPrototypeParameterFieldName( ParameterDeclaration parameter ) => null;

        internal override MethodDefDeclaration GetPrototypeCloningMethod() => null;
    }
}
