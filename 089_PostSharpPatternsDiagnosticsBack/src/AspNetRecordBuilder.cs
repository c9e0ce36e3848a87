/*
 * Writes each finished text record to the category's ILogger. The message is passed as the state,
 * along with a formatter that appends exception details.
 */
using System;
using AspNetLogLevel = Microsoft.Framework.Logging.LogLevel;
using Microsoft.Framework.Logging;
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Diagnostics.Backends.Text;

namespace PostSharp.Patterns.Diagnostics.Backends.AspNetLogging
{
  /// <summary>
  /// Represents an implementation of the 
  /// <see cref="LogRecordBuilder"/> class
  /// for the <see cref="AspNetLoggingLoggingBackend"/>
  /// logging backend.  
  /// </summary>
  public class AspNetRecordBuilder : TextRecordBuilder
    {
        public AspNetRecordBuilder(AspNetLoggingLoggingBackend backend)
          : base(backend)
        { }

        protected override void Write(UnsafeString message)
        {
            // The exception is attached only when the base rules allow exception details.
            // Otherwise the formatter gets null and emits the bare message.
            Exception aspNetException = this.ShouldLogExceptionDetails() ? this.Exception : null;

            // A level with no mapping falls back to the enum's default value instead of dropping
            // the record. The record kind is passed as the event id.
            AspNetLogLevel aspNetLevel = AspNetLoggingLoggingCategory.GetAspNetLogLevel( this.Level ) ?? default(AspNetLogLevel);

            
            ((AspNetLoggingLoggingCategory) this.Category).Logger.Log( aspNetLevel, (int) this.RecordKind, message.ToString(), aspNetException, Format );
        }

        static string Format( object state, Exception exception)
        {
            string message = (string) state;

            if ( exception == null )
            {
                return message;
            } else
            {
                return message + Environment.NewLine + exception.ToString();
            }
        }
    }
}
