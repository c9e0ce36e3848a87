namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    /// <summary>
    /// Options for <see cref="EventSourceLoggingBackend"/>.
    /// </summary>
    
    public class EventSourceFormattingOptions : TextFormattingOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EventSourceFormattingOptions"/> class using 
        /// default values.
        /// </summary>
        public EventSourceFormattingOptions() 
        {
        }


    }
}
