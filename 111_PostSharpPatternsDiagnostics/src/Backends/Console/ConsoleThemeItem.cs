/*
 * Names the parts of a console log line a theme can style, such as level, member, parameters,
 * timing and async details, and is the item passed to IConsoleTheme.GetStyle. Values are implicit,
 * so inserting a member shifts every later value.
 */
using System;
using System.ComponentModel;

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    public enum ConsoleThemeItem
    {
        None,
        Text,
        LevelTrace,
        LevelDebug,
        LevelInfo,
        LevelWarning,
        LevelError,
        LevelCritical,
        RecordKind,
        MemberName,
        TypeName,
        This,
        Exception,
        ParameterType,
        ParameterName,
        ParameterValue,
        ReturnItemName,
        ReturnItemValue,
        ReturnValue,
        CustomParameterValue,

        /// <summary>
        /// Alias sharing CustomParameterValue's value, so both names select the same style.
        /// </summary>
        [Obsolete("Use CustomParameterValue")]
        [EditorBrowsable( EditorBrowsableState.Never )]
        CustomParameter = CustomParameterValue,

        SourceFile,
        SourceLine,
        ExecutionTime,

        /// <summary>
        /// Alias sharing ExecutionTime's value.
        /// </summary>
        [Obsolete("Renamed to ExecutionTime")]
        [EditorBrowsable( EditorBrowsableState.Never )]
        Duration = ExecutionTime,

        AwaitedContextId,
        AwaitedType,
        AwaitedMethod,
        AsyncCallId,

        /// <summary>
        /// Alias sharing AsyncCallId's value.
        /// </summary>
        [Obsolete("Renamed to AsyncCallId")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        ContextId = AsyncCallId,

        Role,
        Time,
        OtherSemanticParameter,
        Delimiter,
        Prefix,
    }
}
