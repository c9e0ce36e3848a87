/*
 * Holds the Aspect Explorer's view settings: whether details are shown, plus a separate sort order
 * and grouping for each of the upper and lower panels.
 */
using System.Linq.Expressions;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Recording;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using PostSharp.Reflection;
using PostSharp.Patterns.Xaml;

namespace PostSharp.VisualStudio.Services.Configuration
{
    /// <summary>
    /// PostSharp's Synchronized aspect serializes access to these properties across threads.
    /// </summary>
    [Synchronized]
    internal class AspectExplorerOptions : Options, IAspectExplorerOptions
    {
        public bool ShowDetails { get; set; }

        /// <summary>
        /// Each panel has its own pair of settings, so changing the upper panel leaves the lower
        /// one as it was.
        /// </summary>
        public CodeSortOrder UpperPanelSortOrder { get; set; }

        public CodeGrouping UpperPanelGrouping { get; set; }

        public CodeSortOrder LowerPanelSortOrder { get; set; }

        public CodeGrouping LowerPanelGrouping { get; set; }
    }
}
