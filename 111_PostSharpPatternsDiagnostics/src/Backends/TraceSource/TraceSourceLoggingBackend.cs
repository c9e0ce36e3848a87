using System.Collections.Concurrent;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// Logging backend based on the .NET <see cref="System.Diagnostics.TraceSource"/> infrastructure.
    /// </summary>
    public class TraceSourceLoggingBackend : TextLoggingBackend
    {
        private static readonly ConcurrentDictionary<string, System.Diagnostics.TraceSource> traceSources = new ConcurrentDictionary<string, System.Diagnostics.TraceSource>();


        /// <summary>
        /// Returns the .NET <see cref="System.Diagnostics.TraceSource"/> instance corresponding to the specified name.
        /// </summary>
        public static System.Diagnostics.TraceSource GetTraceSource(string sourceName) => traceSources.GetOrAdd(sourceName, n => new System.Diagnostics.TraceSource(n));


        private readonly TraceSourceFormattingOptions _formattingOptions = new TraceSourceFormattingOptions();
        public TraceSourceFormattingOptions FormattingOptions => this._formattingOptions;



        /// <summary>
        /// Initializes a new <see cref="TraceSourceLoggingBackend"/>.
        /// </summary>
        public TraceSourceLoggingBackend()
        {
       
        }



        protected override LoggingCategory CreateCategory( LoggingCategoryNamespace parent, string role, System.Type type )
            => new TraceSourceLoggingCategory( parent, role, type, this.FormattingOptions );



        public override LogRecordBuilder CreateRecordBuilder()
            => new TraceSourceRecordBuilder( this );

        protected override TextFormattingOptions GetTextFormattingOptions()
            => this.FormattingOptions;
    }
}
