using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics.RecordBuilders
{
	/// <summary>
	/// Enumerates semantic parameter kinds.
	/// </summary>
	[Flags]
	public enum SemanticParameterKind
	{
		/// <summary>
		/// None is zero, so HasFlag(None) is always true. Test bits with (value &amp; flag) != 0
		/// instead. Each real member owns exactly one bit. The obsolete names reuse their
		/// replacements' bits, so both names test the same bit.
		/// </summary>
		None = 0,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.RecordKind"/>.
		/// </summary>
		[Obsolete("Use RecordStatus")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		RecordKind = RecordStatus,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.RecordStatus"/>.
		/// </summary>
		RecordStatus = 1 << 0,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.MemberName"/>.
		/// </summary>
		MemberName = 1 << 1,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.TypeName"/>.
		/// </summary>
		TypeName = 1 << 2,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.This"/>.
		/// </summary>
		This = 1 << 3,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.Exception"/>.
		/// </summary>
		Exception = 1 << 4,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.ParameterType"/>.
		/// </summary>
		ParameterType = 1 << 5,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.ParameterName"/>.
		/// </summary>
		ParameterName = 1 << 6,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.ParameterValue"/>.
		/// </summary>
		ParameterValue = 1 << 7,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.ReturnItemName"/>.
		/// </summary>
		ReturnItemName = 1 << 8,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.ReturnValue"/>.
		/// </summary>
		ReturnValue = 1 << 9,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.ReturnItemValue"/>.
		/// </summary>
		ReturnItemValue = 1 << 10,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.CustomParameterValue"/>.
		/// </summary>
		[Obsolete("Use CustomParameterValue")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		CustomParameter = 1 << 11,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.CustomParameterValue"/>.
		/// </summary>
		CustomParameterValue = 1 << 11,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.SourceFile"/>.
		/// </summary>
		SourceFile = 1 << 12,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.SourceLine"/>.
		/// </summary>
		SourceLine = 1 << 13,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.ExecutionTime"/>.
		/// </summary>
		ExecutionTime = 1 << 14,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.ExecutionTime"/>.
		/// </summary>
		[Obsolete("Renamed to ExecutionTime.")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		Duration = ExecutionTime,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.AwaitedContextId"/>.
		/// </summary>
		AwaitedContextId = 1 << 15,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.AwaitedType"/>.
		/// </summary>
		AwaitedType = 1 << 16,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.AwaitedMethod"/>.
		/// </summary>
		AwaitedMethod = 1 << 17,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.AsyncCallId"/>.
		/// </summary>
		[Obsolete("Renamed to AsyncCallId")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		ContextId = 1 << 18,

        /// <summary>
        /// Represents the contextual property <see cref="LoggingContext.AsyncCallId"/>.
        /// </summary>
        AsyncCallId = 1 << 18,

        /// <summary>
        /// Represents the contextual property <see cref="LoggingContext.ExecutionTimeThreshold"/>.
        /// </summary>
        ExecutionTimeThreshold = 1 << 19,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.ExecutionTimeThreshold"/>.
		/// </summary>
		[Obsolete("Renamed to ExecutionTimeThreshold")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		DurationThreshold = ExecutionTimeThreshold,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.PropertyName"/>.
		/// </summary>
		PropertyName = 1 << 20,

		/// <summary>
		/// Represents the contextual property <see cref="LoggingContext.PropertyValue"/>.
		/// </summary>
		PropertyValue = 1 << 21,

        /// <summary>
        /// Represents the contextual property <see cref="LoggingContext.MessageName"/>.
        /// </summary>
        MessageName = 1 << 22,

        /// <summary>
        /// This is bit 23, the highest bit included in All.
        /// </summary>
        ActivityOutcome = 1 << 23,

        /// <summary>
        /// This is bit 24, and it is not part of All, so selecting All leaves it out. Add it
        /// explicitly when it is needed.
        /// </summary>
        ActivityName = 1 << 24,

        /// <summary>
        /// All sets exactly bits 0 through 23: 0xFFFFFF = 16,777,215. The aliases need no listing
        /// because they share bits. A new member must be added here to be included. The type is
        /// int, so bits up to 30 remain usable before the sign bit.
        /// </summary>
        All = MemberName | TypeName | This | Exception | ParameterType | ParameterValue | ReturnValue
              | RecordStatus | ParameterName | ReturnItemName | ReturnItemValue | CustomParameterValue | SourceFile
              | SourceLine | ExecutionTime | AwaitedContextId | AwaitedType | AwaitedMethod
              | AsyncCallId | ExecutionTimeThreshold | PropertyName | PropertyValue | MessageName | ActivityOutcome
    }
}
