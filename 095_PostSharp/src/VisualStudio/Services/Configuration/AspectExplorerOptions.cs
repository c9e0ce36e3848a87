/*
 * Holds the aspect explorer's display settings: a details toggle, plus a sort order and a grouping
 * for each of the upper and lower panels, all as synchronized properties on the Options base.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    [Synchronized]
    internal class AspectExplorerOptions : Options, IAspectExplorerOptions
    {
        [ValueSynchronized]
        public bool ShowDetails { get; set; }

        [ValueSynchronized]
        public CodeSortOrder UpperPanelSortOrder { get; set; }

        [ValueSynchronized] 
        public CodeGrouping UpperPanelGrouping { get; set; }

        /// <summary>
        /// The lower panel has its own sort order and grouping, separate from the upper panel's
        /// pair.
        /// </summary>
        [ValueSynchronized]
        public CodeSortOrder LowerPanelSortOrder { get; set; }

        [ValueSynchronized] 
        public CodeGrouping LowerPanelGrouping { get; set; }
    }
}
