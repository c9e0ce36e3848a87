/*
 * Defines a disposable builder that receives the parts of a single log record: the start of an
 * activity description or outcome, indexed custom parameters and raw text, an optional exception,
 * and an execution time with an overtime flag. Complete is called to finish the record.
 */
using System;
using PostSharp.Patterns.Diagnostics.Records;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Custom
{
    /// <summary>
    /// Writes parameters of a log record.
    /// </summary>
    public interface ILogRecordBuilder : IDisposable
    {
        void BeginWriteCustomActivityDescription( string activityName );
        void BeginWriteCustomActivityOutcome( string status = null );
        void WriteCustomParameter<T>( int index, CharSpan parameterName, T value );
        void WriteCustomString( CharSpan str );

        void SetException( Exception e );
        void SetExecutionTime( double executionTime, bool isOvertime );

        void Complete();
    }
}
