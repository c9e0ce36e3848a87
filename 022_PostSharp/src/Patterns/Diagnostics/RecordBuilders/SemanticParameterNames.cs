/*
 * Gathers the names of semantic log parameters as string constants, so all writers spell them the
 * same way. Most names equal their constant's identifier; the argument values are the exception.
 */
using System;

namespace PostSharp.Patterns.Diagnostics.RecordBuilders
{
    /// <summary>
    /// Provides names of well-known object identifiers (SEMANTIC). To be kept in sync with <see cref="SemanticParameterAttribute"/>.
    /// </summary>
    internal static class SemanticParameterNames
    {
        public const string RecordStatus = "RecordStatus";
        public const string MemberName = "MemberName";
        public const string TypeName = "TypeName";
        public const string This = "This";
        public const string Exception = "Exception";
        public const string ParameterType = "ParameterType";
        public const string ParameterName = "ParameterName";
        /// <summary>
        /// Parameter values are named Arg, shorter than the identifier, so a record shows Arg
        /// beside ParameterName and ParameterType.
        /// </summary>
        public const string ParameterValue = "Arg";
        /// <summary>
        /// Out parameters get their own names, so they can be told apart from input parameters in
        /// the same record.
        /// </summary>
        public const string OutParameterType = "OutParameterType";
        public const string OutParameterName = "OutParameterName";
        /// <summary>
        /// Follows the same short form as Arg: OutArg.
        /// </summary>
        public const string OutParameterValue = "OutArg";
        public const string ReturnItemName = "ReturnItemName";
        /// <summary>
        /// ReturnValue names the value itself, while ReturnItemName names a returned item.
        /// </summary>
        public const string ReturnValue = "ReturnValue";
        public const string SourceFile = "SourceFile";
        public const string SourceLine = "SourceLine";
        public const string ExecutionTime = "ExecutionTime";
        public const string AwaitedContextId = "AwaitedContextId";
        public const string AwaitedType = "AwaitedType";
        public const string AwaitedMethod = "AwaitedMethod";
        public const string AsyncCallId = "AsyncCallId";
        public const string ExecutionTimeThreshold = "ExecutionTimeThreshold";
        public const string PropertyName = "PropertyName";
        public const string MessageName = "MessageName";
        public const string ActivityOutcome = "ActivityOutcome";
        public const string ActivityName = "ActivityName";
    }


}
