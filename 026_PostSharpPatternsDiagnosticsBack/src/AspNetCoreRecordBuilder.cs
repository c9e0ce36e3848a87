using System;
using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.AspNetCoreLogging
{
    public class AspNetCoreRecordBuilder : TextRecordBuilder
    {
        public AspNetCoreRecordBuilder(AspNetCoreLoggingLoggingBackend backend) : base(backend)
        {
        }

        /// <inheritdoc />
        protected override void EmitRecord() => base.EmitRecord(true);

        /// <inheritdoc />
        protected override void Write(UnsafeString message)
        {
            var exception = this.ShouldLogExceptionDetails() ? this.Exception : null;
            var level = AspNetCoreLoggingLoggingCategory.GetAspNetLogLevel(Level) ?? Microsoft.Extensions.Logging.LogLevel.Trace;
            ((AspNetCoreLoggingLoggingCategory)Category).Logger.Log(level, (int)RecordKind, message.ToString(), exception, (state, x) =>
            {
                var s = state;
                if (x is not null)
                    return s + Environment.NewLine + x;
                return s;
            });
        }
    }
}
