using System;
using System.ComponentModel;

namespace PostSharp.Patterns.Diagnostics.RecordBuilders
{
    /// <summary>
    /// Semantic kinds of log parameters.
    /// </summary>
    [Flags]
    public enum SemanticParameterKind
    {
        None = 0,

        /// <summary>
        /// DEPRECATED. Meaning <see cref="RecordStatus"/>.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use RecordStatus")]
        RecordKind = 1,

        // Values, keep in sync with SemanticParameterAttribute.cs.
        RecordStatus = 1,
        MemberName = 2,
        TypeName = 4,
        This = 8,
        Exception = 0x10,
        ParameterType = 0x20,
        ParameterName = 0x40,
        ParameterValue = 0x80,
        ReturnItemName = 0x100,
        ReturnValue = 0x200,
        ReturnItemValue = 0x400,
        /// <summary>
        /// DEPRECATED. Meaning <see cref="CustomParameterValue"/>.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use CustomParameterValue")]
        CustomParameter = 0x800,

        CustomParameterValue = 0x800,
        SourceFile = 0x1000,
        SourceLine = 0x2000,
        ExecutionTime = 0x4000,
        /// <summary>
        /// DEPRECATED. Meaning <see cref="ExecutionTime"/>.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Renamed to ExecutionTime.")]
        Duration = 0x4000,

        AwaitedContextId = 0x8000,
        AwaitedType = 0x10000,
        AwaitedMethod = 0x20000,
        /// <summary>
        /// DEPRECATED. Meaning <see cref="AsyncCallId"/>.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Renamed to AsyncCallId")]
        ContextId = 0x40000,

        AsyncCallId = 0x40000,
        ExecutionTimeThreshold = 0x80000,
        /// <summary>
        /// DEPRECATED. Meaning <see cref="ExecutionTimeThreshold"/>.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Renamed to ExecutionTimeThreshold")]
        DurationThreshold = 0x80000,

        PropertyName = 0x100000,
        PropertyValue = 0x200000,
        MessageName = 0x400000,
        ActivityOutcome = 0x800000,
        ActivityName = 0x1000000,

        All = 0xFFFFFF
    }
}
