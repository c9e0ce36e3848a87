using PostSharp.Patterns.Diagnostics.RecordBuilders;
using Serilog.Events;
using Serilog.Parsing;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    /// <summary>
    /// Options of <see cref="SerilogLoggingBackend"/>. This instance is available
    /// through the <see cref="SerilogLoggingBackend.Options"/> property.
    /// </summary>
    public class SerilogLoggingBackendOptions : TextLoggingBackendOptions
    {
        /// <summary>
        /// Gets or sets a function that determines what <c>ILogger</c> object should be used for a given type.
        /// </summary>
        public Func<SerilogLoggingTypeSource,global::Serilog.ILogger> GetLogger { get; set; } =
            typeSource => typeSource.Backend.Logger.ForContext( "SourceContext", typeSource.FullName );

        /// <summary>
        /// Gets or sets the value of the <see cref="SerilogSpecialProperties"/> enumeration that determines which properties of
        /// <c>LogEvents</c> should be set.
        /// </summary>
        public SerilogSpecialProperties IncludedSpecialProperties { get; set; } = SerilogSpecialProperties.Indent;

        /// <summary>
        /// Gets or sets a value indicating whether Serilog formatters should be used in message template strings.
        /// </summary>
        public bool UseSerilogFormatters { get; set; }

        /// <summary>
        /// An enumeration of semnatic parameter kinds that have to be alwasy considered "semantic".
        /// </summary>
        public const SemanticParameterKind SemanticParametersRequiredTreatedSemantically
            = (SemanticParameterKind) 18072;

        private SemanticParameterKind semanticParametersTreatedSemantically = SemanticParametersRequiredTreatedSemantically;

        /// <summary>
        /// Gets or sets the kinds of parameters that are considered "semantic" by default, without the need
        /// to specify it by prefixing the parameter name by '@'.
        /// </summary>
        /// <remarks>
        /// The default value is <see cref="SemanticParametersRequiredTreatedSemantically"/>.
        /// </remarks>
        public SemanticParameterKind SemanticParametersTreatedSemantically
        {
            get { return this.semanticParametersTreatedSemantically; }
            set
            {
                // Check required flags.
                if ((value & SemanticParametersRequiredTreatedSemantically) !=
                    SemanticParametersRequiredTreatedSemantically)
                {
                    throw new ArgumentOutOfRangeException( nameof(value),
                        "The value must include all flags of the SemanticParametersRequiredTreatedSemantically constant." );
                }

                this.semanticParametersTreatedSemantically = value;
            }
        }

        /// <summary>
        /// Gets or sets a function called for each event, intended to enrich the record by the <c>LogEvent</c>.
        /// </summary>
        public Action<SerilogLogRecordBuilder, LogEvent> LogEventEnricher { get; set; }
    }
}
