using System;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Hosting
{
    /// <summary>
    /// Settings of a <see cref="PostSharpObject"/>: the messenger that receives the messages of its builds, the
    /// licence manager shared with the host, the messages to drop or raise to errors, and whether to collect metrics.
    /// </summary>
    [Serializable]
    public sealed class PostSharpObjectSettings
    {
        public PostSharpObjectSettings( Messenger messenger )
        {
            this.Messenger = messenger ?? throw new ArgumentNullException( nameof(messenger) );
        }

        public Messenger Messenger { get; }

        /// <summary>
        /// Gets or sets the user licence manager that the host shares with the engine.
        /// </summary>
        public SharedUserLicenseManager SharedLicenseManager { get; set; }

        /// <summary>
        /// Gets or sets whether exceptions that end a build are reported (to the exception packager) before they
        /// are passed to the host.
        /// </summary>
        public bool ReportExceptions { get; set; }

        /// <summary>
        /// Gets the identifiers of the messages that are not reported.
        /// </summary>
        public Set<string> DisabledMessages { get; } = new Set<string>( StringComparer.OrdinalIgnoreCase );

        /// <summary>
        /// Gets the identifiers of the warnings that are reported as errors (<c>*</c> for every warning).
        /// </summary>
        public Set<string> EscalatedMessages { get; } = new Set<string>( StringComparer.OrdinalIgnoreCase );

        /// <summary>
        /// Gets or sets whether the builds collect usage metrics (<see cref="PostSharpObject.GetMetrics"/>).
        /// </summary>
        public bool CollectMetrics { get; set; }
    }
}
