/*
 * A record builder in which every member is empty, so records, parameters, return values,
 * exceptions and timings written to it are dropped. ThreadLoggingContext hands out the shared
 * Instance while its thread is already logging, so nested logging produces no output.
 */
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Null
{
    /// <summary>
    /// Represents a <see cref="LogRecordBuilder" /> that throws away any record that has been sent to it.
    /// </summary>
    /// <remarks>
    /// <para>This instance of the class should not be reset, even if <see cref="LogRecordBuilder.EmitRecord"/> is called.</para>
    /// </remarks>
    sealed class NullRecordBuilder : LogRecordBuilder
    {
        /// <summary>
        /// One shared instance is enough because no member stores anything.
        /// </summary>
        public static readonly NullRecordBuilder Instance = new NullRecordBuilder();

        public override void SetThis<T>( T value, IFormatter<T>? formatter )
        {
        }

        public override void SetParameter<T>( Int32 index, String? parameterName, PostSharp.Reflection.ParameterKind parameterKind, string typeName, T value, IFormatter<T>? formatter )
        {
        }

        public override void BeginCustomRecord( LoggingContext threadLoggingContext, ref CustomLogRecordInfo recordInfo )
        {

        }

        public override void WriteCustomParameter<T>( int index, ArraySegment<char> parameterName, T value, IFormatter<T>? formatter )
        {

        }

        public override void WriteCustomString( ArraySegment<char> str )
        {
        }

        public override void SetReturnValue<T>( int index, String returnValueName, string typeName, T value, IFormatter<T>? formatter )
        {
        }

        public override void SetException( Exception? exception )
        {
        }

        public override void SetExecutionTime( double executionTime, bool isOvertime )
        {
        }

        /// <summary>
        /// Emitting and resetting do nothing, so the shared instance never carries anything from
        /// one record to the next.
        /// </summary>
        protected override void EmitRecord()
        {
        }

        protected override void Reset()
        {
        }

        /// <summary>
        /// ThreadLoggingContext returns Instance without calling this, and a call would have no
        /// effect either way.
        /// </summary>
        public override void BeginRecord(LoggingContext context, ref LogRecordInfo logRecordInfo, ref LogMemberInfo logMemberInfo) { }
    }
}
