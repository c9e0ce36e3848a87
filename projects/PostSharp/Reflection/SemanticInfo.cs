using System;

namespace PostSharp.Reflection
{
    /// <summary>
    /// What a declaration is to the language that compiled it (a user declaration, an automatic property's backing
    /// field, a state machine...).
    /// </summary>
    public enum Semantics
    {
        Declaration,
        UserType,
        UserField,
        UserProperty,
        UserEvent,
        UserMethod,
        UserParameter,
        Constructor,
        StaticConstructor,
        Getter,
        Setter,
        EventAdder,
        EventRemover,
        EventRaiser,
        UserDefinedOperator,
        OtherSpecialMethod,
        AsyncStateMachineType,
        IteratorStateMachineType,
        GeneralCompilerGenerated,
        VisualBasicClassCompilerGenerated,
        AnonymousTypeCapture,
        AnonymousFunction,
        LocalFunction,
        CompilerGeneratedMemberInCompilerGeneratedType,
        AutomaticPropertyBackingField,
        EventBackingField,
        InvariantFlag,
        CompilerGeneratedField,
        CompilerGeneratedProperty,
        CompilerGeneratedEvent,
        CompilerGeneratedMethod,
        CompilerGeneratedConstructor,
        CompilerGeneratedParameter
    }

    /// <summary>
    /// Flags of a <see cref="SemanticInfo"/>.
    /// </summary>
    [Flags]
    public enum DeclarationFlags
    {
        None = 0,

        /// <summary>The compiler, not the user, wrote the declaration.</summary>
        CompilerGenerated = 1,

        /// <summary>The declaration implements a language feature (a state machine, a closure) and is no target of aspects.</summary>
        InternalImplementation = 2,

        /// <summary>The declaration is not shown to the user.</summary>
        Hidden = 4
    }

    /// <summary>
    /// The semantics of a declaration as the weaver reads it from the compiled code, given by
    /// <see cref="ReflectionHelper.GetSemanticInfo"/>.
    /// </summary>
    public readonly struct SemanticInfo
    {
        public SemanticInfo( Semantics semantic, DeclarationFlags flags )
        {
            this.Semantic = semantic;
            this.Flags = flags;
        }

        public Semantics Semantic { get; }

        public DeclarationFlags Flags { get; }

        public bool IsCompilerGenerated => ( this.Flags & DeclarationFlags.CompilerGenerated ) != 0;

        /// <summary>
        /// Gets whether the declaration can be the target of an aspect or advice (it is no internal implementation of
        /// a language feature).
        /// </summary>
        public bool IsSelectable => ( this.Flags & DeclarationFlags.InternalImplementation ) == 0;

        /// <summary>
        /// Gets the kind of the declaration as messages name it ("an async state machine type", "a local function"...).
        /// </summary>
        public string DisplayName
        {
            get
            {
                switch ( this.Semantic )
                {
                    case Semantics.UserType: return "a type";
                    case Semantics.UserField: return "a field";
                    case Semantics.UserProperty: return "a property";
                    case Semantics.UserEvent: return "an event";
                    case Semantics.UserMethod: return "a method";
                    case Semantics.UserParameter: return "a parameter";
                    case Semantics.Constructor: return "a constructor";
                    case Semantics.StaticConstructor: return "a static constructor";
                    case Semantics.Getter: return "a property getter";
                    case Semantics.Setter: return "a property setter";
                    case Semantics.EventAdder: return "an event adder";
                    case Semantics.EventRemover: return "an event remover";
                    case Semantics.EventRaiser: return "an event raiser";
                    case Semantics.UserDefinedOperator: return "a user-defined operator";
                    case Semantics.OtherSpecialMethod: return "a special method";
                    case Semantics.AsyncStateMachineType: return "an async state machine type";
                    case Semantics.IteratorStateMachineType: return "an iterator state machine type";
                    case Semantics.GeneralCompilerGenerated: return "a compiler-generated declaration";
                    case Semantics.VisualBasicClassCompilerGenerated: return "a compiler-generated Visual Basic class";
                    case Semantics.AnonymousTypeCapture: return "a field of an anonymous type";
                    case Semantics.AnonymousFunction: return "an anonymous function";
                    case Semantics.LocalFunction: return "a local function";
                    case Semantics.CompilerGeneratedMemberInCompilerGeneratedType: return "a member of a compiler-generated type";
                    case Semantics.AutomaticPropertyBackingField: return "the backing field of an automatic property";
                    case Semantics.EventBackingField: return "the backing field of an event";
                    case Semantics.InvariantFlag: return "an invariant flag";
                    case Semantics.CompilerGeneratedField: return "a compiler-generated field";
                    case Semantics.CompilerGeneratedProperty: return "a compiler-generated property";
                    case Semantics.CompilerGeneratedEvent: return "a compiler-generated event";
                    case Semantics.CompilerGeneratedMethod: return "a compiler-generated method";
                    case Semantics.CompilerGeneratedConstructor: return "a compiler-generated constructor";
                    case Semantics.CompilerGeneratedParameter: return "a compiler-generated parameter";
                    default: return "a declaration";
                }
            }
        }
    }
}
