using System;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    /// <summary>
    /// The state machine that the C# compiler makes of an iterator (<c>yield return</c>). One that returns an enumerable
    /// is its own prototype: its parameters are kept in <c>&lt;&gt;3__</c> fields that <c>GetEnumerator</c> copies into
    /// the enumerator it makes.
    /// </summary>
    internal sealed class CSharpIteratorStateMachineInfo : CSharpStateMachineInfo
    {
        internal const string CurrentValueFieldName = "<>2__current";
        internal const string PrototypeFieldPrefix = "<>3__";

        private readonly bool isEnumerable;

        internal CSharpIteratorStateMachineInfo( StateMachineKind kind, MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineTypeDef, bool isEnumerable )
            : base( kind, publicMethod, stateMachineTypeDef )
        {
            this.isEnumerable = isEnumerable;
        }

        // An iterator has no method builder.
        public override FieldDefDeclaration AsyncMethodBuilderField => null;

        public override IField CurrentValueField => GenericHelper.GetCanonicalGenericInstance( this.StateMachineType.Fields.GetByName( CurrentValueFieldName ) );

        internal override bool ImplementsPrototype => this.isEnumerable;

        internal override string GetPrototypeParameterFieldName( ParameterDeclaration parameter ) => PrototypeFieldPrefix + parameter.Name;

        internal override MethodDefDeclaration GetPrototypeCloningMethod()
            => this.isEnumerable ? FindInterfaceImplementation( this.StateMachineType, "System.Collections.Generic.IEnumerable<", ">.GetEnumerator" ) : null;

        /// <summary>
        /// Finds the explicit implementation of a method of a generic interface (named, by the C# compiler, after the
        /// interface instance and the method).
        /// </summary>
        internal static MethodDefDeclaration FindInterfaceImplementation( TypeDefDeclaration type, string interfacePrefix, string methodSuffix )
        {
            foreach ( MethodDefDeclaration method in type.Methods )
            {
                if ( method.Name.StartsWith( interfacePrefix, StringComparison.Ordinal ) && method.Name.EndsWith( methodSuffix, StringComparison.Ordinal ) )
                    return method;
            }

            return null;
        }
    }

    /// <summary>
    /// The state machine that the C# compiler makes of an async iterator (<c>async IAsyncEnumerable</c>): an async
    /// state machine with a current value and a promise; one that returns an async enumerable is its own prototype
    /// (<c>GetAsyncEnumerator</c> copies its <c>&lt;&gt;3__</c> fields).
    /// </summary>
    internal sealed class CSharpAsyncIteratorStateMachineInfo : CSharpStateMachineInfo
    {
        internal CSharpAsyncIteratorStateMachineInfo( MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineTypeDef )
            : base( StateMachineKind.AsyncIterator, publicMethod, stateMachineTypeDef )
        {
        }

        public override FieldDefDeclaration AsyncMethodBuilderField => this.StateMachineType.Fields.GetByName( StateMachineBuilderFieldName );

        public override IField CurrentValueField
            => GenericHelper.GetCanonicalGenericInstance( this.StateMachineType.Fields.GetByName( CSharpIteratorStateMachineInfo.CurrentValueFieldName ) );

        internal override FieldDefDeclaration PromiseField => this.StateMachineType.Fields.GetByName( StateMachinePromiseFieldName );

        internal override bool ImplementsPrototype => this.GetPrototypeCloningMethod() != null;

        internal override string GetPrototypeParameterFieldName( ParameterDeclaration parameter )
            => CSharpIteratorStateMachineInfo.PrototypeFieldPrefix + parameter.Name;

        internal override MethodDefDeclaration GetPrototypeCloningMethod()
            => CSharpIteratorStateMachineInfo.FindInterfaceImplementation( this.StateMachineType, "System.Collections.Generic.IAsyncEnumerable<", ">.GetAsyncEnumerator" );
    }
}
