namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    public class SerilogFormattingOptions : TextFormattingOptions
    {
        public SerilogFormattingOptions() {}

        /// <summary>
        /// Gets or sets a value indicating whether to use Serilog formatters when possible. Default is false
        /// and PostSharp formatters are used.
        /// </summary>
        public bool UseSerilogFormatters { get; set; }
    }
}
