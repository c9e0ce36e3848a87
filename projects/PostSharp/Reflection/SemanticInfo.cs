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
    }
}
