/*
 * A row in the logical activity view that changes how its outcome is shown. When the activity runs
 * in parallel and is not at depth zero, GetOutcome builds the text "Executing in parallel." with a
 * hyperlink on "in parallel". In every other case the row keeps the base outcome.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Frigate.Viewer.Navigation;

namespace PostSharp.Frigate.Viewer.Activities.LogicalView
{
    class LogicalViewActivityViewModel : ActivityViewModel
    {
        public LogicalViewActivityViewModel( ActivityListViewModel parentList, ref ActivityNode node)
            : base(parentList, ref node)
        {

        }

        /// <summary>
        /// A parallel activity at depth 0 is excluded, so it keeps the base outcome text.
        /// </summary>
        private bool ShowAsParallel => this.ExecutionMode == ActivityExecutionMode.Parallel && this.Depth > 0;

        protected override TextBlock GetOutcome(bool detailed)
        {
            if (ShowAsParallel)
            {
                var textBlock = CreateTextBlock(detailed);
                textBlock.Inlines.Add("Executing ");
                var hyperlink = new Hyperlink(new Run("in parallel"));
                hyperlink.Click += (sender, args) =>
                    {
                        // Clicking sets the owning list's navigation state to a logical view
                        // rooted at this row's node.
                        this.ParentList.NavigationController.CurrentState = NavigationState.CreateLogicalView(this.Node);
                    };

                textBlock.Inlines.Add(hyperlink);
                textBlock.Inlines.Add(".");
                return textBlock;
            }
            else
            {
                return base.GetOutcome(detailed);
            }
        }
    }
}
