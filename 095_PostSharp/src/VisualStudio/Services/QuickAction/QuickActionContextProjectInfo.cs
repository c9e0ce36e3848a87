/*
 * Bundles whether a project is UWP with its set of target frameworks into one immutable value for
 * quick-action code.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Immutable]
    public sealed class QuickActionContextProjectInfo : IImmutable
    {
        public bool IsUwp { get; }

        /// <summary>
        /// Marked as a reference, so the framework set is not treated as owned child state.
        /// </summary>
        [Reference]
        public LibraryCompatibilitySet TargetFrameworks { get; }

        /// <summary>
        /// [Required] rejects a null framework set.
        /// </summary>
        public QuickActionContextProjectInfo(bool isUwp, [Required] LibraryCompatibilitySet targetFrameworks)
        {
            this.IsUwp = isUwp;
            this.TargetFrameworks = targetFrameworks;
        }
    }
}
