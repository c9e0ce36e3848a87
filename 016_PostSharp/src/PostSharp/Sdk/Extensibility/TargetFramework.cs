/*
 * Describes a target framework by its moniker, family, optional profile and version, and records
 * whether tail calls are unsupported; GetNativeFramework builds one for the running runtime.
 */
using System;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility
{
    /// <inheritdoc/>
    public partial class TargetFramework : ITargetFramework
    {
        /// <summary>
        /// The default is false; only subclasses can set it, through the protected setter.
        /// </summary>
        private bool tailCallUnsupported;

        /// <inheritdoc/>
        public bool TailCallUnsupported
        {
            get { return tailCallUnsupported; }
            protected set { tailCallUnsupported = value; }
        }

        /// <summary>
        /// The identifier is wrapped in a TargetFrameworkFamily; the profile stays null unless one
        /// is given.
        /// </summary>
        internal TargetFramework(string moniker, string identifier, Version version, string profile = null)
        {
            Version = version;
            TargetFrameworkFamily = new TargetFrameworkFamily(identifier);
            FrameworkMoniker = moniker;
            FrameworkProfile = profile;
        }

        /// <inheritdoc />
        public string FrameworkMoniker { get; private set; }

        /// <inheritdoc />
        public TargetFrameworkFamily TargetFrameworkFamily { get; private set; }

        /// <inheritdoc />
        public string FrameworkProfile { get; private set; }

        /// <inheritdoc />
        public Version Version { get; private set; }

        /// <summary>
        /// Gets the native framework - the framework referenced by types like <see cref="string"/> and
        /// <see cref="int"/>.
        /// </summary>
        public static TargetFramework GetNativeFramework()
        {
            // The moniker keeps only the major and minor parts of the runtime version, so runtime
            // 4.0.30319 gives ".NETFramework,v4.0". Version keeps the full Environment.Version,
            // and no profile is set.
            return new TargetFramework(
                String.Format(
                    ".NETFramework,v{0}.{1}",
                    Environment.Version.Major,
                    Environment.Version.Minor),
                ".NETFramework",
                Environment.Version,
                null);
        }
    }
}
