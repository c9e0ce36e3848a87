/*
 * Describes C# compiler state machine types to the rest of the SDK. An abstract base supplies the
 * compiler's fixed field names, resolves the state field and maps each parameter to a field of the
 * same name. The async subclass adds the builder field and throws NotSupportedException for
 * current-value and prototype queries, reporting ImplementsPrototype as false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    internal abstract class CSharpStateMachineInfo : StateMachineInfo
    {
        internal const string StateMachineStateFieldName = "<>1__state";
        internal const string StateMachineInstanceFieldName = "<>4__this";
        internal const string StateMachineBuilderFieldName = "<>t__builder";
        internal const string StateMachinePromiseFieldName = "<>v__promiseOfValueOrEnd";

        protected CSharpStateMachineInfo( StateMachineKind kind, MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineTypeDef )
          : base( kind, publicMethod, stateMachineTypeDef )
        {
        }

        /// <summary>
        /// The field is looked up by its fixed name and wrapped as its canonical generic instance,
        /// so the reference remains usable when the state machine type is generic.
        /// </summary>
        public override IField StateField => GenericHelper.GetCanonicalGenericInstance( this.StateMachineType.Fields.GetByName( StateMachineStateFieldName ) );

        internal override string InstanceFieldName => StateMachineInstanceFieldName;

        internal override string GetParameterFieldName( ParameterDeclaration parameter )
        {
            // A parameter's field in the state machine type carries exactly the parameter's name.
            return parameter.Name;
        }
    }

    internal class CSharpAsyncStateMachineInfo : CSharpStateMachineInfo
    {
        internal CSharpAsyncStateMachineInfo( StateMachineKind kind, MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineTypeDef )
          : base( kind, publicMethod, stateMachineTypeDef )
        {
        }

        /// <summary>
        /// Returned as the field definition found by name, without the generic-instance wrapping
        /// used for StateField.
        /// </summary>
        public override FieldDefDeclaration AsyncMethodBuilderField => this.StateMachineType.Fields.GetByName( StateMachineBuilderFieldName );

        [SuppressMessage( "Microsoft.Design", "CA1065:DoNotRaiseExceptionsFromUnexpectedLocations" )]
        public override IField CurrentValueField
        {
            // Async descriptors have no current-value field, so the getter always throws; the
            // suppression acknowledges the exception from a property getter.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// False tells callers that the prototype members below are not supported for async state
        /// machines; both of them throw.
        /// </summary>
        internal override bool ImplementsPrototype => false;

        [SuppressMessage( "Microsoft.Design", "CA1065:DoNotRaiseExceptionsFromUnexpectedLocations" )]
        internal override string GetPrototypeParameterFieldName( ParameterDeclaration parameter )
        {
            throw new NotSupportedException();
        }

        [SuppressMessage( "Microsoft.Design", "CA1065:DoNotRaiseExceptionsFromUnexpectedLocations" )]
        internal override MethodDefDeclaration GetPrototypeCloningMethod()
        {
            throw new NotSupportedException();
        }
    }
}
