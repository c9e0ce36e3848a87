/*
 * Creates a thread logging context that passes its backend and record builder to the base
 * constructor and ignores indentation requests.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Threading;
using PostSharp.Serialization;
using Xamarin;

namespace PostSharp.Patterns.Diagnostics.Backends.XamarinInsights
{
    public class XamarinInsightsLoggingContext : ThreadLoggingContext
    {
        public XamarinInsightsLoggingContext( LoggingBackend backend, LogRecordBuilder recordBuilder )
            : base( backend, recordBuilder )
        {

        }
        
        
        /// <summary>
        /// Empty body, so an indent request changes nothing in this context.
        /// </summary>
        public override void Indent()
        {
         
        }

        /// <summary>
        /// Also empty, so an unindent has nothing to undo.
        /// </summary>
        public override void Unindent()
        {
       
        }
    }
}
