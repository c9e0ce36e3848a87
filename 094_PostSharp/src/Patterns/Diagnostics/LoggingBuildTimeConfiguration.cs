/*
 * Holds the logging profiles known at build time and merges another configuration's profiles into
 * these.
 */
using PostSharp.Extensibility;
using System.ComponentModel.Design;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Build-time configuration of logging.
    /// </summary>
    public class LoggingBuildTimeConfiguration
    {
        /// <summary>
        /// Gets a collection of logging profiles.
        /// </summary>
        public LoggingProfileCollection Profiles { get;  } = new();

        [ExplicitCrossPackageInternal]
        internal void Merge(LoggingBuildTimeConfiguration overridingConfiguration)
        {
            // Profiles found only in this configuration are left untouched. A missing profile is
            // first created as a default with the same name, then the overriding profile is merged
            // into it. Names match case-insensitively.
            foreach (var profile in overridingConfiguration.Profiles)
            {
                if (!this.Profiles.Contains(profile.Name))
                    this.Profiles.Add(LoggingProfile.CreateDefault(profile.Name));
                this.Profiles[profile.Name].Merge(profile);
            }
        }
    }
}
