using System;
using PostSharp.Patterns.Diagnostics.Transactions;
using PostSharp.Patterns.Formatters;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics.Custom
{
    public interface ICustomLogRecordBuilder : IDisposable
    {
        void BeginWriteItem( CustomLogRecordItem item, in CustomLogRecordTextOptions options );

        void EndWriteItem( CustomLogRecordItem item );

        void WriteCustomParameter<T>( int index, in CharSpan parameterName, T value, in CustomLogParameterOptions options );

        void WriteCustomString( in CharSpan str );

        /// <summary>
        /// Sets the exception property of the log record.
        /// </summary>
        void SetException( Exception exception );

        /// <summary>
        /// Sets the time passed in the operation being logged.
        /// </summary>
        void SetExecutionTime( double executionTime, bool isOvertime );

        /// <summary>
        /// Called at the end of the record. Allows writer to emit additional properties.
        /// </summary>
        void Complete();
    }

}
