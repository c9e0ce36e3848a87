/*
 * Shows an async method segment row under its parent method's description. The constructor records
 * whether the segment is the parent's first or last child. A first segment shows the description
 * alone, and any later segment adds a grey "(last)" or "(continued)" suffix.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PostSharp.Frigate.FileFormat.Model;

namespace PostSharp.Frigate.Viewer.Activities
{
    internal class AsyncMethodSegmentViewModel : ActivityViewModel
    {
        public AsyncMethodSegmentViewModel( ActivityListViewModel parentList, ref ActivityNode node )
            : base( parentList, ref node )
        {
            this.parentMethod = node.Node.Parent;
            // A method with a single segment is both first and last; because isFirst is checked
            // first, it shows the plain description.
            this.isFirst = this.parentMethod.FirstChild == node.Node;
            this.isLast = this.parentMethod.LastChild == node.Node;
        }

        public override TextBlock Description
        {
            get
            {
                if (this.isFirst)
                {
                    return this.CreateTextBlock(new Run(this.parentMethod.Description.ToString()));
                }
                // For example, a middle segment renders as the description followed by "
                // (continued)" in grey text.
                var text = new TextBlock { Inlines = { this.parentMethod.Description.ToString() } };
                var run = new Run(this.isLast ? " (last)" : " (continued)") {Foreground = SystemColors.GrayTextBrush};
                text.Inlines.Add(run);
                return text;
            }
        }

        private ActivityModel parentMethod;
        private readonly bool isFirst;
        private readonly bool isLast;
    }
}
