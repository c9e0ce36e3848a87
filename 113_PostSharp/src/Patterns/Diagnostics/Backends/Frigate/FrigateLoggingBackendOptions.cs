using System;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    /// <summary>
    /// Options for the <see cref="FrigateLoggingBackend"/>.
    /// </summary>
    public class FrigateLoggingBackendOptions : TextLoggingBackendOptions
    {

        public const SemanticParameterKind SemanticParametersRequiredTreatedSemantically = (SemanticParameterKind) 20120;

        /// <summary>
        /// Initializes a new instance  of the <see cref="FrigateLoggingBackendOptions"/> class.
        /// </summary>
	    public FrigateLoggingBackendOptions()
		{
			this.IncludeType = false;
		}


        /// <summary>
        /// Gets or sets a bit-mask defining which <see cref="SemanticParameterKind"/>s should be considered as semantic parameters when formatting the log message.
        /// </summary>
        public SemanticParameterKind SemanticParametersTreatedSemantically
        {
            get
            {
                return this.semanticParametersTreatedSemantically;
            }
            set
            {
                if ((value & FrigateLoggingBackendOptions.SemanticParametersRequiredTreatedSemantically) != FrigateLoggingBackendOptions.SemanticParametersRequiredTreatedSemantically )
                {
                    throw new ArgumentOutOfRangeException(nameof(value), $"The value must include all flags of the {nameof( SemanticParametersRequiredTreatedSemantically )} constant.");
                }

                this.semanticParametersTreatedSemantically = value;
            }
        }

        private SemanticParameterKind semanticParametersTreatedSemantically = FrigateLoggingBackendOptions.SemanticParametersRequiredTreatedSemantically;
    }
}
