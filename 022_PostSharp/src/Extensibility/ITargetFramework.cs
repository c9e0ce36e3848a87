using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Represents a target framework.
    /// </summary>
    [Obsolete]
    public interface ITargetFramework
    {
        /// <summary>
        /// Gets the framework moniker (component name + platform + target framework family, profile and version).
        /// </summary>
        string FrameworkMoniker { get; }

        /// <summary>
        /// Gets the target framework family, e.g. .NET Framework or Silverlight.
        /// </summary>
        TargetFrameworkFamily TargetFrameworkFamily { get; }

        /// <summary>
        /// Gets the profile corresponding to the target framework.
        /// </summary>
        string FrameworkProfile { get; }

        /// <summary>
        /// Gets the version of the target framework for which a project must be compiled.
        /// </summary>
        Version Version { get; }
    }
}
