/*
 * Represents a method whose state machine is not supported: only the method is recorded, with
 * StateMachineKind.None and a null third base argument. Each override throws
 * NotSupportedException, so code holding one of these can only read what the base class keeps.
 */
using System;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;

    internal sealed class UnsupportedStateMachineInfo : StateMachineInfo
    {
        /// <summary>
        /// The method is the only non-default value handed to the base constructor.
        /// </summary>
        public UnsupportedStateMachineInfo(MethodDefDeclaration method)
            : base(StateMachineKind.None, method, null)
        {
        }

        /// <summary>
        /// Each property and method below throws unconditionally, so none of them can be called on
        /// this type.
        /// </summary>
        public override FieldDefDeclaration StateField
        {
            get { throw new NotSupportedException(); }
        }

        public override FieldDefDeclaration InstanceField
        {
            get { throw new NotSupportedException(); }
        }

        public override FieldDefDeclaration AsyncMethodBuilderField
        {
            get { throw new NotSupportedException(); }
        }

        public override FieldDefDeclaration CurrentValueField
        {
            get { throw new NotSupportedException(); }
        }

        internal override string StateMachineName()
        {
            throw new NotSupportedException();
        }

        internal override bool IsInstanceMethod()
        {
            throw new NotSupportedException();
        }

        internal override string GetLocalVariableName(ParameterDeclaration variable)
        {
            throw new NotSupportedException();
        }

        internal override string GetParameterTypeName(ParameterDeclaration variable)
        {
            throw new NotSupportedException();
        }

        internal override MethodDefDeclaration GetUserMethod()
        {
            throw new NotSupportedException();
        }
    }
