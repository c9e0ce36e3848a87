/*
 * Provides a LogRecordBuilder in which every override, including EmitRecord, has an empty body, so
 * calls made through it record nothing and emit nothing.
 */
using System;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics
{
    sealed class NullRecordBuilder : LogRecordBuilder
    {
        /// <summary>
        /// One shared instance is enough, since this class adds no per-record state that callers
        /// could change.
        /// </summary>
        public static readonly NullRecordBuilder Instance = new NullRecordBuilder();
        
        /// <summary>
        /// Ignores the context, and neither reads nor changes either ref argument.
        /// </summary>
        public override void BeginRecord(LoggingContext context, ref LogRecordInfo logRecordInfo, ref LogMemberInfo logMemberInfo )
        {
         
        }

        public override void SetThis<T>(T value, IFormatter<T> formatter)
        {

        }

        public override void SetParameter<T>(int index, string parameterName, ParameterDirection direction, string typeName, T value, IFormatter<T> formatter)
        {

        }

        public override void BeginCustomRecord(LoggingContext threadLoggingContext, ref CustomLogRecordInfo recordInfo)
        {

        }

        public override void WriteCustomParameter<T>(int index, ArraySegment<char> parameterName, T value, IFormatter<T> formatter)
        {

        }

        public override void WriteCustomString(ArraySegment<char> str)
        {

        }

        public override void SetReturnValue<T>(T value, IFormatter<T> formatter)
        {

        }

        public override void SetException(Exception exception)
        {

        }

        public override void SetExecutionTime(double executionTime, bool isOvertime)
        {

        }

        /// <summary>
        /// Emitting does nothing, so values passed to the Set and Write methods above are dropped
        /// rather than written.
        /// </summary>
        protected override void EmitRecord()
        {

        }
    }
}
