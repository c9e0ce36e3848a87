/*
 * Flag set passed when binding references to declarations. Most members are single bits combined
 * bitwise, and the Mask members isolate related groups of bits.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Options for binding references to declarations.
    /// </summary>
    [Flags]
    public enum BindingOptions
    {
        Default = 0,
        OnlyExisting = 0x00000001,
        WeakReference = 0x00000002,
        /// <summary>
        /// Masking isolates the existence bits; for example OnlyExisting | IgnoreCache (0x80001)
        /// &amp; ExistenceMask gives 0x1.
        /// </summary>
        ExistenceMask = OnlyExisting | WeakReference,
        RequireGenericInstance = 0x00000010,
        RequireGenericDefinition = 0x00000020,
        /// <summary>
        /// Covers 0x10, 0x20 and 0x00200000, so masking yields RequireGenericInstance,
        /// RequireGenericDefinition or RequireHalfGenericInstance (0x00200010) as distinct values.
        /// </summary>
        RequireGenericMask = 0x00200030,
        DisallowIntrinsicSubstitution = 0x00000008,
        DontThrowException = 0x00000040,
        OnlyDefinition = 0x00000080,
        RequireIType = 0x00000100,
        RequireEquality = 0x00000200,
        WeakenReferenceProcessorArchitecture = 0x00000400,
        IgnoreProcessorArchitecture = 0x00000800,
        IncludeImplicitMembers = 0x00001000,
        RespectCallingConvention = 0x00002000,
        ForReflectionOnly = 0x00004000,

        /// <summary>
        /// Has the same value as ForReflectionOnly, so the two names cannot be told apart at run
        /// time.
        /// </summary>
        [Obsolete]
        UseReflectionWrapper = ForReflectionOnly,

        BindingEqualityOptions = RequireEquality | IgnoreProcessorArchitecture,
        IgnoreReturnType = 0x00008000,
        ForceIntrinsicSubstitution = 0x00010000,
        ApplyGenericMap = 0x00020000,
        MatchDebuggerSpecialNames = 0x00040000,
        IgnoreCache = 0x00080000,
        ForExecution = 0x00100000,
        RequireHalfGenericInstance = 0x00200010,
        ApplyBindingMaps = 0x00400000,
    }
}
