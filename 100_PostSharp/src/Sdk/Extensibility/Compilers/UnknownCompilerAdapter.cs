/*
 * Compiler adapter for a module whose language has no dedicated adapter. The language string given
 * to the constructor is kept only so it can be named in error PS0214. Queries that can answer
 * "nothing found" do so: backing-field lookups, local-function parsing and extension-block lookups
 * return null, the anonymous-method, iterator-type and extension-block checks return false, and
 * iterator detection returns None. Operations that need the compiler's naming scheme cannot be
 * answered. GetAutomaticPropertyName and every member of the nested state machine info therefore
 * write PS0214 as an error and then throw UnreachableException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    internal class UnknownCompilerAdapter : BaseCompilerAdapter
    {
        /// <summary>
        /// Used only as the argument of the PS0214 message.
        /// </summary>
        private readonly string language;

        public UnknownCompilerAdapter( ModuleDeclaration module, string language )
            : base( module )
        {
            this.language = language;
        }

        /// <summary>
        /// Writes PS0214 as an Error with an unknown location. Each caller follows this with a
        /// throw of UnreachableException, so no path of those members returns a made-up value.
        /// </summary>
        private void RaiseBuildError()
        {
            CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Error, "PS0214", this.language );
        }

        public override FieldInfo GetBackingField( PropertyInfo propertyInfo )
        {
            return null;
        }

        public override FieldDefDeclaration GetBackingField( PropertyDeclaration property )
        {
            return null;
        }

        /// <summary>
        /// Unlike the lookups that return null, a request for an automatic property name is
        /// reported as an error for this language.
        /// </summary>
        public override string GetAutomaticPropertyName( string fieldName )
        {
            this.RaiseBuildError();
            throw new UnreachableException();
        }

        public override bool IsAnonymousMethodName( string methodName )
        {
            return false;
        }

        [SuppressMessage( "Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope" )]
        public override string ParseLocalFunctionName( string methodName )
        {
            return null;
        }

        /// <summary>
        /// Passes this adapter to the info object so that its members can report the error through
        /// RaiseBuildError.
        /// </summary>
        protected override StateMachineInfo CreateStateMachineInfo( StateMachineKind stateMachineKind, MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineType )
        {
            return new UnknownStateMachineInfo( stateMachineKind, publicMethod, stateMachineType, this );
        }

        /// <summary>
        /// Always reports None and leaves stateMachineTypeDef unchanged, so no iterator state
        /// machine is ever detected for this language.
        /// </summary>
        protected override StateMachineKind DetectIteratorStateMachine( MethodDefDeclaration publicMethod, ref TypeDefDeclaration stateMachineTypeDef )
        {
            return StateMachineKind.None;
        }

        public override bool IsIteratorStateMachineType( TypeDefDeclaration typeDef )
        {
            return false;
        }

        /// <summary>
        /// No state field name is known for this language.
        /// </summary>
        protected override string StateMachineStateFieldName => null;

        /// <summary>
        /// State machine info that can be constructed without error, but every overridden member
        /// writes PS0214 and throws on first use. The error therefore appears only when a caller
        /// reads one of these members.
        /// </summary>
        private class UnknownStateMachineInfo : StateMachineInfo
        {
            private readonly UnknownCompilerAdapter parent;

            public UnknownStateMachineInfo( StateMachineKind kind, MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineTypeDef,
                                            UnknownCompilerAdapter compilerAdapter )
                : base( kind, publicMethod, stateMachineTypeDef )
            {
                // Kept only to reach RaiseBuildError, which is private to the outer class.
                this.parent = compilerAdapter;
            }

            public override IField StateField
            {
                get
                {
                    this.parent.RaiseBuildError();
                    throw new UnreachableException();
                }
            }

            public override FieldDefDeclaration AsyncMethodBuilderField
            {
                get
                {
                    this.parent.RaiseBuildError();
                    throw new UnreachableException();
                }
            }

            public override IField CurrentValueField
            {
                get
                {
                    this.parent.RaiseBuildError();
                    throw new UnreachableException();
                }
            }

            internal override string InstanceFieldName
            {
                get
                {
                    this.parent.RaiseBuildError();
                    throw new UnreachableException();
                }
            }

            internal override bool ImplementsPrototype
            {
                get
                {
                    this.parent.RaiseBuildError();
                    throw new UnreachableException();
                }
            }

            internal override string GetParameterFieldName( ParameterDeclaration parameter )
            {
                this.parent.RaiseBuildError();
                throw new UnreachableException();
            }

            internal override string GetPrototypeParameterFieldName( ParameterDeclaration parameter )
            {
                this.parent.RaiseBuildError();
                throw new UnreachableException();
            }

            internal override MethodDefDeclaration GetPrototypeCloningMethod()
            {
                this.parent.RaiseBuildError();
                throw new UnreachableException();
            }
        }

        /// <summary>
        /// The three extension-block queries answer as if the module had no extension blocks.
        /// </summary>
        public override bool IsExtensionBlockMetadata( MetadataDeclaration declaration )
        {
            return false;
        }

        public override bool IsExtensionBlockMemberImplementation( MetadataDeclaration declaration )
        {
            return false;
        }

        public override MethodDefDeclaration GetExtensionBlockImplementationFromMetadata( MetadataDeclaration declaration )
        {
            return null;
        }
    }
}
