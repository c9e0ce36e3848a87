/*
 * Sends each formatted log record to its category's ASP.NET Core logger, converting the level and
 * passing the record kind as the event id.
 */
using System;
using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Patterns.Formatters;

using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.AspNetCoreLogging
{
    public class AspNetCoreRecordBuilder : TextLogRecordBuilder
    {
        public AspNetCoreRecordBuilder(AspNetCoreLoggingLoggingBackend backend) : base(backend)
        {
        }

        /// <inheritdoc />
        protected override void EmitRecord() => base.EmitRecord(true);

        /// <inheritdoc />
        protected override void Write(UnsafeString message)
        {
            // The exception is attached only when ShouldLogExceptionDetails allows it; otherwise
            // null is passed.
            var exception = this.ShouldLogExceptionDetails() ? this.Exception : null;
            var level = AspNetCoreLoggingLoggingCategory.GetAspNetLogLevel(Level) ?? Microsoft.Extensions.Logging.LogLevel.Trace;
            ((AspNetCoreLoggingLoggingCategory) this.TypeSource).Logger.Log(level, (int)RecordKind, message.ToString(), exception, (state, x) =>
            {
                var s = state;
                // When an exception is attached, its text follows the message on a new line.
                if (x is not null)
                    return s + Environment.NewLine + x;
                return s;
            });
        }
    }
}
