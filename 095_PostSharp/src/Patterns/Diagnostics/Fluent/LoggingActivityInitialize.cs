/*
 * Declares a callback that writes text and read-only-referenced parameters into a record builder.
 * It also declares an interface whose Initialize method receives a logger, a context, a success
 * flag, verbosity, text, the parameters and that callback.
 */
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Records;

namespace PostSharp.Patterns.Diagnostics.Fluent
{
    internal delegate void WriteAction<T>(ILogRecordBuilder recordBuilder, string text, in T parameters);

    internal interface ILoggingActivityInitialize<T>
    {
        void Initialize(ILogger2 logger, ILoggingContext context, bool emitSuccessMessage, VerbosityOptions level, string text, in T parameters,
            WriteAction<T> writeAction);
    }
}
