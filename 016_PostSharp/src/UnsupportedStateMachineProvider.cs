/*
 * Serves as the state machine provider for a language without support. It classifies no method as
 * a state machine. Every member that would need the language's naming rules writes fatal message
 * PS0214, with the language name as its argument. UnsupportedStateMachineInfo holds a reference to
 * its provider so that its members raise the same message.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;

internal class UnsupportedStateMachineProvider : StateMachineInfoFactoryBase
{
    /// <summary>
    /// The only argument passed with message PS0214.
    /// </summary>
    private readonly string languageName;

    public UnsupportedStateMachineProvider( string language )
    {
        this.languageName = language;
    }

    /// <summary>
    /// Writes the message at Fatal severity at an unknown location; it returns void, so each caller
    /// follows it with its own throw.
    /// </summary>
    private void ThrowNotSupported()
    {
        CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Fatal, "PS0214",
                                          new object[]
                                              {
                                                  this.languageName
                                              } );
    }

    public override FieldInfo GetBackingField(PropertyInfo property)
    {
        this.ThrowNotSupported();

        // Because ThrowNotSupported returns void, this throw is what lets the method compile
        // without a return value. The same pattern ends each member below.
        throw new UnreachableException();
    }

    protected override StateMachineInfo CreateStateMachineInfo(StateMachineKind kind, MethodDefDeclaration publicMethod,
                                                               TypeDefDeclaration stateMachineTypeDef)
    {
        // Passes this provider along so that the info's members can report through it.
        return new UnsupportedStateMachineInfo( kind, publicMethod, stateMachineTypeDef, this );
    }

    protected override StateMachineKind ExtractStateMachineKind(MethodDefDeclaration publicMethod, ref TypeDefDeclaration stateMachineTypeDef)
    {
        // Always None, so no method of this language gets a state machine kind here, and the out
        // type is left as it was.
        return StateMachineKind.None;
    }

    private class UnsupportedStateMachineInfo : StateMachineInfo
    {
        /// <summary>
        /// Kept so that each member can report through the provider's ThrowNotSupported, using its
        /// language name.
        /// </summary>
        private readonly UnsupportedStateMachineProvider compilerAdapter;

        public UnsupportedStateMachineInfo( StateMachineKind kind, MethodDefDeclaration publicMethod,
                                            TypeDefDeclaration stateMachineTypeDef, UnsupportedStateMachineProvider compilerAdapter )
            : base( kind, publicMethod, stateMachineTypeDef )
        {
            this.compilerAdapter = compilerAdapter;
        }

        public override FieldDefDeclaration StateField
        {
            get
            {
                this.compilerAdapter.ThrowNotSupported();
                throw new UnreachableException();
            }
        }

        public override FieldDefDeclaration AsyncMethodBuilderField
        {
            get
            {
                this.compilerAdapter.ThrowNotSupported();
                throw new UnreachableException();
            }
        }

        public override FieldDefDeclaration CurrentValueField
        {
            get
            {
                this.compilerAdapter.ThrowNotSupported();
                throw new UnreachableException();
            }
        }

        [SpecialName]
        internal override string GetThisFieldName()
        {
            this.compilerAdapter.ThrowNotSupported();
            throw new UnreachableException();
        }

        internal override string GetParameterFieldNameInTheClosure( ParameterDeclaration parameter )
        {
            this.compilerAdapter.ThrowNotSupported();
            throw new UnreachableException();
        }
    }
}
