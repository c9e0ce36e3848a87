using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities
{
    internal class AsyncMethodSegmentViewModel : ActivityViewModel
    {
        public unsafe AsyncMethodSegmentViewModel( ActivityListViewModel parentList, ref ActivityNode node )
            : base( parentList, ref node )
        {
            this.parentMethod = node.Node.Parent;
            this.isFirst = this.parentMethod.Activity->FirstChild.Rva == node.Node.Address.Rva;
            this.isLast = this.parentMethod.Activity->LastChild.Rva == node.Node.Address.Rva;
        }

        public override TextBlock Description
        {
            get
            {
                if (this.isFirst)
                {
                    return this.CreateTextBlock(new Run(this.parentMethod.Description));
                }
                var text = new TextBlock { Inlines = { this.parentMethod.Description } };
                var run = new Run(this.isLast ? " (last)" : " (continued)") {Foreground = SystemColors.GrayTextBrush};
                text.Inlines.Add(run);
                return text;
            }
        }

        private ActivityAddress parentMethod;
        private readonly bool isFirst;
        private readonly bool isLast;
    }
}
