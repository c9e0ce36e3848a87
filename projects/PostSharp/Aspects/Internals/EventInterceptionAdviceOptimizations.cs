/*
 * Each member is a single distinct bit from 0 through 13, so flags combine with bitwise OR and are
 * tested with a mask or HasFlag; for example, IgnoreArguments | IgnoreValue is 1 | 2 = 3.
 */
using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// What the weaver may leave out of the code that calls an event interception advice.
    /// </summary>
    [Flags]
    public enum EventInterceptionAdviceOptimizations
    {
        None = 0,
        IgnoreArguments = 1 << 0,
        IgnoreValue = 1 << 1,
        EventArgsNotUsed = 1 << 2,
        AdviceMethodEmpty = 1 << 3,
        UseEmptyImplementation = 1 << 4,
        CallProceedOnly = 1 << 5,
        CallTargetDirectly = 1 << 6,
        AlwaysGetBuilderFalse = 1 << 7,
        AlwaysProceedFalse = 1 << 8,
        AlwaysSetBuilderFalse = 1 << 9,
        MethodSuccessExists = 1 << 10,
        DeclarationIdentifierVariable = 1 << 11,
        LookupDeclarationIdentifier = 1 << 12,
        LookupEvent = 1 << 13,
        /// <summary>
        /// All is the OR of all fourteen flags, bits 0 to 13, so its value is 2^14 − 1 = 16383.
        /// </summary>
        All = IgnoreArguments | IgnoreValue | EventArgsNotUsed | AdviceMethodEmpty | UseEmptyImplementation | CallProceedOnly | CallTargetDirectly | AlwaysGetBuilderFalse | AlwaysProceedFalse | AlwaysSetBuilderFalse | MethodSuccessExists | DeclarationIdentifierVariable | LookupDeclarationIdentifier | LookupEvent
    }
}
