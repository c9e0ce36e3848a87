// The correlation and wait members of LoggingContext, called on the ILoggingContext of an activity
// (LogActivity<T>.Context) by 022's threading-instrumentation policy.
namespace PostSharp.Patterns.Diagnostics.Contexts
{
    internal static class LoggingContextExtensions
    {
        public static CorrelationCookie CreateCorrelationCookie( this ILoggingContext context ) => ((LoggingContext) context).CreateCorrelationCookie();

        public static void SetCorrelation( this ILoggingContext context, CorrelationCookie correlationCookie ) => ((LoggingContext) context).SetCorrelation( correlationCookie );

        public static void SetWaitDependency( this ILoggingContext context, object waited ) => ((LoggingContext) context).SetWaitDependency( waited );
    }
}
