/*
 * Each member is a single distinct bit from 0 through 12, so flags combine with bitwise OR and are
 * tested with a mask; for example, IgnoreGetLocation | IgnoreEventArgs is 1 | 16 = 17.
 */
using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// What the weaver may leave out of the code that calls an OnGetValue/OnSetValue advice.
    /// </summary>
    [Flags]
    public enum LocationInterceptionAdviceOptimizations
    {
        None = 0,
        IgnoreGetLocation = 1 << 0,
        IgnoreGetLocationName = 1 << 1,
        IgnoreGetLocationFullName = 1 << 2,
        IgnoreGetDeclarationIdentifier = 1 << 3,
        IgnoreEventArgs = 1 << 4,
        IgnoreAdvice = 1 << 5,
        UseEmptyImplementation = 1 << 6,
        MethodSuccessExists = 1 << 7,
        DeclarationIdentifierVariable = 1 << 8,
        LookupDeclarationIdentifier = 1 << 9,
        LookupLocation = 1 << 10,
        LookupLocationFullName = 1 << 11,
        LookupLocationName = 1 << 12,
        /// <summary>
        /// All is the OR of all thirteen flags, bits 0 to 12, so its value is 2^13 − 1 = 8191.
        /// </summary>
        All = IgnoreGetLocation | IgnoreGetLocationName | IgnoreGetLocationFullName | IgnoreGetDeclarationIdentifier | IgnoreEventArgs | IgnoreAdvice | UseEmptyImplementation | MethodSuccessExists | DeclarationIdentifierVariable | LookupDeclarationIdentifier | LookupLocation | LookupLocationFullName | LookupLocationName
    }
}
