using System;

namespace PostSharp.Aspects.Advices
{
    /// <summary>
    /// Kinds of methods (async, iterator...) whose semantics an advice follows: for these, the advice applies to the
    /// state machine rather than to the method that creates it.
    /// </summary>
    [Flags]
    public enum SemanticallyAdvisedMethodKinds
    {
        None = 0,
        Async = 1,
        Iterator = 2,
        AsyncIterator = 4,
        ReturnsAwaitable = 8,
        ReturnsEnumerable = 0x10,
        NonAsync = 0x20,
        Argument = 0x40,
        Default = Async | Iterator | AsyncIterator
    }
}
