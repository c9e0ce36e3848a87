/*
 * Keeps the Aspect Explorer's settings: whether details show, plus sort order and grouping for
 * each of its upper and lower panels.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    [Synchronized]
    internal class AspectExplorerOptions : Options, IAspectExplorerOptions
    {
        /// <summary>
        /// Passes the class's own name to the base Options, so renaming the class changes that
        /// name.
        /// </summary>
        public AspectExplorerOptions(IOptionsService optionsService) : base(optionsService, nameof(AspectExplorerOptions))
        {

        }

        public bool ShowDetails { get; set; }

        public CodeSortOrder UpperPanelSortOrder { get; set; }

        public CodeGrouping UpperPanelGrouping { get; set; }

        public CodeSortOrder LowerPanelSortOrder { get; set; }

        public CodeGrouping LowerPanelGrouping { get; set; }
    }
}
