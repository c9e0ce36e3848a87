using System;

namespace PostSharp.Aspects.Advices
{
    /// <summary>
    /// On a parameter of an advice method: the weaver passes the argument of the target method at
    /// <see cref="Index"/>.
    /// </summary>
    public sealed class ArgumentAttribute : AdviceParameterAttribute
    {
        public ArgumentAttribute( int index )
        {
            this.Index = index;
        }

        public int Index { get; }
    }

    /// <summary>On a (typically <c>out</c>) parameter of an advice method: the return value of the target method.</summary>
    public sealed class ReturnValueAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>On a parameter of an advice method: the object on which the target member runs.</summary>
    public sealed class ThisAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>On a parameter of an advice method: the <see cref="PostSharp.Aspects.Arguments"/> of the target method.</summary>
    public sealed class ArgumentsAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>On a parameter of an async boundary advice: the task of the current call of the target method.</summary>
    public sealed class CurrentTaskAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>On a parameter of a location advice: the value read or written.</summary>
    public sealed class LocationValueAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>On a parameter of a location advice: the binding of the location.</summary>
    public sealed class BindingAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>On a parameter of an advice method: the name of the target declaration.</summary>
    public sealed class DeclarationNameAttribute : AdviceParameterAttribute
    {
        /// <summary>
        /// Gets or sets whether the name of a member is preceded by the name of its declaring type.
        /// </summary>
        public bool IncludeTypeName { get; set; }
    }

    /// <summary>On a parameter of an advice method: the <see cref="FlowBehavior"/> the advice sets.</summary>
    public sealed class FlowBehaviorAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>On a parameter of an async boundary advice: the <see cref="PostSharp.Aspects.AsyncCallId"/> of the call.</summary>
    public sealed class AsyncCallIdAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>On a parameter of a yield or resume advice: the awaiter being awaited.</summary>
    public sealed class AwaiterAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>On a parameter of a yield or resume advice: the method whose result is awaited.</summary>
    public sealed class AwaitedMethodAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>On a parameter of a yield or resume advice: the task being awaited.</summary>
    public sealed class AwaitedTaskAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>
    /// Pointcut of an advice that selects the target element of the aspect itself.
    /// </summary>
    public sealed class SelfPointcut : Pointcut
    {
    }
}
