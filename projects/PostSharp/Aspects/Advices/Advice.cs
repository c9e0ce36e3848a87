using System;

namespace PostSharp.Aspects.Advices
{
    /// <summary>
    /// Base class of the custom attributes that make a method of an aspect class an advice.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, AllowMultiple = true, Inherited = true )]
    public abstract class Advice : Attribute
    {
        /// <summary>
        /// Gets or sets how many lines of hand-written code each application of the advice saves (for the metrics).
        /// </summary>
        public int LinesOfCodeAvoided { get; set; }

        /// <summary>
        /// Gets or sets a description of the advice shown by the tools.
        /// </summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// Advice that can be grouped with other advices of the same aspect under a master advice, which carries the
    /// pointcut.
    /// </summary>
    public abstract class GroupingAdvice : Advice
    {
        /// <summary>
        /// Gets or sets the name of the master advice method of the group, or <c>null</c> when this advice is the master.
        /// </summary>
        public string Master { get; set; }
    }

    /// <summary>
    /// Base of the advices that run at the boundaries of the target method.
    /// </summary>
    public abstract class OnMethodBoundaryAdvice : GroupingAdvice
    {
        public SemanticallyAdvisedMethodKinds SemanticallyAdvisedMethodKinds { get; set; } = SemanticallyAdvisedMethodKinds.Default;

        public UnsupportedTargetAction UnsupportedTargetAction { get; set; }
    }

    /// <summary>Advice that runs when the target method starts.</summary>
    public sealed class OnMethodEntryAdvice : OnMethodBoundaryAdvice
    {
    }

    /// <summary>Advice that runs when the target method ends, whatever the way.</summary>
    public sealed class OnMethodExitAdvice : OnMethodBoundaryAdvice
    {
    }

    /// <summary>Advice that runs when the target method returns.</summary>
    public sealed class OnMethodSuccessAdvice : OnMethodBoundaryAdvice
    {
    }

    /// <summary>Advice that runs when the target method throws.</summary>
    public sealed class OnMethodExceptionAdvice : OnMethodBoundaryAdvice
    {
    }

    /// <summary>Advice that runs when an async or iterator target method awaits or yields.</summary>
    public sealed class OnMethodYieldAdvice : OnMethodBoundaryAdvice
    {
    }

    /// <summary>Advice that runs when an async or iterator target method resumes.</summary>
    public sealed class OnMethodResumeAdvice : OnMethodBoundaryAdvice
    {
    }

    /// <summary>
    /// Advice that runs instead of the target method.
    /// </summary>
    public sealed class OnMethodInvokeAdvice : GroupingAdvice
    {
        public SemanticallyAdvisedMethodKinds SemanticallyAdvisedMethodKinds { get; set; } = SemanticallyAdvisedMethodKinds.Default;

        public UnsupportedTargetAction UnsupportedTargetAction { get; set; }
    }

    /// <summary>
    /// Advice that runs instead of an async target method.
    /// </summary>
    public sealed class OnMethodInvokeAsyncAdvice : GroupingAdvice
    {
    }

    /// <summary>Advice that runs instead of reading the target field or property.</summary>
    public sealed class OnLocationGetValueAdvice : GroupingAdvice
    {
    }

    /// <summary>Advice that runs instead of writing the target field or property.</summary>
    public sealed class OnLocationSetValueAdvice : GroupingAdvice
    {
    }

    /// <summary>Advice that runs when a field or property of a new object has got its initial value.</summary>
    public sealed class OnInstanceLocationInitializedAdvice : GroupingAdvice
    {
    }

    /// <summary>
    /// Advice that validates the values assigned to the target field, property or parameter; the advice method
    /// returns the exception to throw, or <c>null</c>.
    /// </summary>
    public sealed class LocationValidationAdvice : Advice
    {
        /// <summary>
        /// Gets or sets the order of the validation among the validations of the same location (lowest first).
        /// </summary>
        public int Priority { get; set; }
    }

    /// <summary>Advice that runs instead of adding a handler to the target event.</summary>
    public sealed class OnEventAddHandlerAdvice : GroupingAdvice
    {
    }

    /// <summary>Advice that runs instead of removing a handler from the target event.</summary>
    public sealed class OnEventRemoveHandlerAdvice : GroupingAdvice
    {
    }

    /// <summary>Advice that runs instead of invoking each handler of the target event.</summary>
    public sealed class OnEventInvokeHandlerAdvice : GroupingAdvice
    {
    }

    /// <summary>Advice that runs when the aspect instance of an object is initialized.</summary>
    public sealed class InitializeAspectInstanceAdvice : Advice
    {
    }

    /// <summary>Advice that runs when all aspects of an object have been initialized.</summary>
    public sealed class OnAspectsInitializedAdvice : Advice
    {
    }

    /// <summary>Advice that runs when the constructor of the target object (the most derived one) has finished.</summary>
    public sealed class OnInstanceConstructedAdvice : Advice
    {
    }
}
