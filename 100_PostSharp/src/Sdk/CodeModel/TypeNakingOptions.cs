using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Options that control how types are compared and cloned.
    /// </summary>
    [Flags]
    public enum TypeNakingOptions
    {
        /// <summary>
        /// Default options.
        /// </summary>
        Default = IgnorePinned,

        /// <summary>
        /// No option specified.
        /// </summary>
        None = 0,

        /// <summary>
        /// Ignore custom modifiers (not applied to methods).
        /// </summary>
        IgnoreCustomModifiers = 1,

        /// <summary>
        /// Ignore the Pinned flag.
        /// </summary>
        IgnorePinned = 2,

        /// <summary>
        /// All ignore options.
        /// </summary>
        IgnoreModifiers = IgnoreCustomModifiers | IgnorePinned,

        /// <summary>
        /// Ignore managed pointers.
        /// </summary>
        IgnoreManagedPointers = 4,

        /// <summary>
        /// Use assignment compatibility semantics instead of equality semantics.
        /// </summary>
        ForAssignmentDistance = 0x8,

        /// <summary>
        /// Match method signatures using assignment compatibility semantics.
        /// </summary>
        ForMethodSignatureMatching = 0x10,

        /// <summary>
        /// Neither IgnoreModifiers nor Default includes this flag. Note that
        /// default(TypeNakingOptions) is None, not Default, because Default equals IgnorePinned
        /// (2).
        /// </summary>
        IgnoreMethodPointers = 0x20
    }
}
