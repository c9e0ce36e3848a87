using PostSharp.Sdk.CodeModel;
using System;

namespace PostSharp.Sdk.CodeWeaver
{
    /// <summary>
    /// Before is zero, so an unset position means Before; InsteadOf replaces the join point.
    /// </summary>
    public enum JoinPointPosition
    {
        Before,
        After,
        InsteadOf
    }

    /// <summary>
    /// Represents an advice around a method, a field, a property, a constructor or an event.
    /// </summary>
    public interface IAdvice
    {
        /// <summary>
        /// Gets the priority of the current advice, which determines the order in which advices
        /// are executed.
        /// </summary>
        int Priority { get; }

        /// <summary>
        /// Determines whether the current advice requires the code to be weaved.
        /// </summary>
        bool RequiresWeave( WeavingContext context );

        /// <summary>
        /// Executes the advice, i.e. actually performs the code injection.
        /// </summary>
        /// <param name="context">Weaving context.</param>
        /// <param name="block">Instruction block.</param>
        void Weave( WeavingContext context, InstructionBlock block );
    }

    /// <summary>
    /// Rewrites a method body through the writer and returns the resulting blocks. T is covariant,
    /// so a restructurer that yields a constructor result also serves where the base result type is
    /// expected.
    /// </summary>
    public interface IMethodBodyRestructurer<out T>
        where T : IMethodBodyRestructureResult
    {
        T Restructure(InstructionWriter writer);
    }

    public interface IMethodBodyRestructureResult
    {
        bool Success { get; }

        InstructionBlock PrincipalBlock { get; }

        InstructionBlock EntryBlock { get; }

        InstructionBlock NextBlock { get; }

        InstructionSequence ReturnBranchTarget { get; }

        LocalVariableSymbol ReturnValueVariable { get; }
    }

    /// <summary>
    /// Constructor variant that separates the initialization part from what follows it and records
    /// how the constructor chains.
    /// </summary>
    public interface IConstructorBodyRestructureResult : IMethodBodyRestructureResult
    {
        InstructionBlock InitializationBlock { get; }

        InstructionBlock AfterInitializationBlock { get; }

        ConstructorType ConstructorType { get; }
    }

    internal interface IMoveNextBodyRestructureResult : IMethodBodyRestructureResult
    {
        LocalVariableSymbol StateMachineFlowVariable { get; }

        InstructionSequence StateMachineStepCompletionBranchTarget { get; }
    }

    internal interface IAsyncMoveNextBodyRestructureResult : IMoveNextBodyRestructureResult
    {
        LocalVariableSymbol StateMachineInstanceVariable { get; }

        LocalVariableSymbol OnCompletedBranchVariable { get; }

        InstructionSequence[] AdviceOnCompletedSequences { get; }

        int AdviceOnCompletedSequencesStartIndex { get; }

        LocalVariableSymbol AwaitedTaskVariable { get; }

        LocalVariableSymbol AwaitedMethodVariable { get; }
    }

    /// <summary>
    /// Flags enum describing additional transformations to be applied when method body is restructured.
    /// </summary>
    [Flags]
    public enum MethodBodyRestructureOptions
    {
        /// <summary>
        /// None is zero, so a default value requests no transformation; the other values are single
        /// bits and can be combined.
        /// </summary>
        None = 0,
        ChangeReturnInstructions = 1,
        UseLeave = 2,
        CreateEntryBlock = 4,
        CreateLeaveBlock = 8,
        CreateNextBlock = 16
    }

    /// <summary>
    /// Internal flags; None is zero and the other three are single bits that can be combined.
    /// </summary>
    [Flags]
    internal enum AsyncMoveNextBodyRestructureOptions
    {
        None = 0,
        ExposeAwaitedTask = 1,
        ExposeAwaitedMethod = 2,
        AwaitTaskAfterAsTask = 4
    }

    /// <summary>
    /// Values 1 and 2 equal those in MethodBodyRestructureOptions, so a cast between the two enums
    /// keeps ChangeReturnInstructions and UseLeave.
    /// </summary>
    [Obsolete("Use MethodBodyRestructureExtensions.CreateMethodBodyRestructurer and MethodBodyRestructureOptions.")]
    [Flags]
    public enum MethodBodyRestructurerOptions
    {
        None = 0,
        ChangeReturnInstructions = 1,
        UseLeave = 2
    }

    /// <summary>
    /// Represents an advice around a method, a field, a property, a constructor or an event that
    /// has special requirements about the stack status when it is woven.
    /// </summary>
    public interface IAdviceRequiringStackStatus : IAdvice
    {
        /// <summary>
        /// Determines whether the current advice requires that the stack status of the current join point
        /// is calculated.
        /// </summary>
        bool RequiresStackStatus( MethodDefDeclaration method );
    }

    /// <summary>
    /// Represents an advice that intercepts exceptions of a particular type.
    /// </summary>
    public interface ITypedExceptionAdvice : IAdvice
    {
        /// <summary>
        /// Gets the information about the type of the exception.
        /// </summary>
        ITypeSignature GetExceptionType(WeavingContext context);
    }

    public interface IBeforeStaticConstructorAdvice : IAdvice
    {
        /// <summary>
        /// Gets a value indicating whether the <c>beforefieldinit</c> attribute is supported for this type
        /// when the current advice is woven.
        /// </summary>
        bool IsBeforeFieldInitSupported { get; }
    }

    /// <summary>
    /// Internal hook through which an object registers its advices with a Weaver.
    /// </summary>
    internal interface IWeaverClient
    {
        void ProvisionAdvices(Weaver weaver);
    }

    /// <summary>
    /// CopyEverywhere is zero, so an unset destination copies the attributes to all three places.
    /// </summary>
    public enum FieldAttributeDestination
    {
        /// <summary>
        /// Custom attributes on the field are copied on its setter parameter, its getter return value,
        /// and the property itself.
        /// </summary>
        CopyEverywhere,

        /// <summary>
        /// Custom attributes on the field are copied only to its setter parameter.
        /// </summary>
        SetterParameter,

        /// <summary>
        /// Custom attributes on the field are copied only to its getter return value.
        /// </summary>
        GetterReturnValue,

        /// <summary>
        /// Custom attributes on the field are copied to the property only.
        /// </summary>
        Property
    }

    /// <summary>
    /// Default and NotAnInstanceConstructor share the value 0, so default(ConstructorType) reads as
    /// not an instance constructor. The other values are plain values, not flags.
    /// </summary>
    public enum ConstructorType
    {
        /// <summary>
        /// Default value of the <see cref="ConstructorType"/> enum used to test if the constructor is an instance
        /// constructor.
        /// </summary>
        Default = NotAnInstanceConstructor,

        /// <summary>
        /// The method passed to FindConstructorType is not an instance constructor.
        /// </summary>
        NotAnInstanceConstructor = 0,

        /// <summary>
        /// The type of the current instance constructor is <see cref="ConstructorType.CallBase"/>, i.e. it calls a base
        /// constructor.
        /// </summary>
        CallBase = 1,

        /// <summary>
        /// The type of the current instance constructor is <see cref="ConstructorType.CallThis"/>, i.e.
        /// it calls one constructor of the current type, before the base class is initialized.
        /// </summary>
        CallThis = 2,

        /// <summary>
        /// The type of the current instance constructor is <see cref="ConstructorType.CallNothing"/>, i.e.
        /// it calls neither a constructor of the base type nor a constructor of the current type. Such a constructor
        /// should throw an exception. 
        /// </summary>
        CallNothing = 3
    }
}
