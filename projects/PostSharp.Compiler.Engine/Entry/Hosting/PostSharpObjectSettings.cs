using System;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Hosting
{
    /// <summary>
    /// Settings of a <see cref="PostSharpObject"/>: where messages go and how they are filtered, the licences, and
    /// whether exceptions and usage metrics are reported.
    /// </summary>
    [Serializable]
    public sealed class PostSharpObjectSettings
    {
        public PostSharpObjectSettings( Messenger messenger )
        {
            this.Messenger = messenger ?? throw new ArgumentNullException( nameof(messenger) );
        }

        public Messenger Messenger { get; }

        public SharedUserLicenseManager SharedLicenseManager { get; set; }

        /// <summary>
        /// Gets or sets whether unexpected exceptions of a build are reported (<see cref="ExceptionPackagerHelper"/>).
        /// </summary>
        public bool ReportExceptions { get; set; }

        /// <summary>
        /// Gets the identifiers of the messages that are not reported.
        /// </summary>
        public Set<string> DisabledMessages { get; } = new Set<string>( StringComparer.OrdinalIgnoreCase );

        /// <summary>
        /// Gets the identifiers of the warnings reported as errors (<c>*</c> for all).
        /// </summary>
        public Set<string> EscalatedMessages { get; } = new Set<string>( StringComparer.OrdinalIgnoreCase );

        public bool CollectMetrics { get; set; }
    }
}
