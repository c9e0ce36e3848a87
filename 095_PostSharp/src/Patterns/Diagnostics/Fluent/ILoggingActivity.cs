/*
 * Describes a disposable logging activity. It exposes the levels for success and exception
 * messages, whether success messages are enabled, its logger, context, closing properties,
 * operation name and semantic flag. Write emits the activity into a record builder.
 */
using System;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics.Fluent
{
    public interface ILoggingActivity : IDisposable
    {
        bool IsSuccessMessageEnabled { get; }

        LogLevel SuccessLevel { get; }

        LogLevel ExceptionLevel { get; }

        ILogger2 Logger { get; }

        ILoggingContext Context { get; }

        LoggingPropertyValueCollection CloseProperties { get; }

        string OperationName { get; }

        void Write( ILogRecordBuilder recordBuilder );

        bool IsSemantic { get; }
    }
}
