using System;

namespace PostSharp.Aspects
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
        ReturnsAwaitable = 4,
        ReturnsEnumerable = 8,
        AsyncIterator = 0x10,
        NonAsync = 0x20,
        Argument = 0x40,

        // The weaver's default for boundary aspects is this value (23).
        Default = Async | Iterator | ReturnsAwaitable | AsyncIterator
    }
}
