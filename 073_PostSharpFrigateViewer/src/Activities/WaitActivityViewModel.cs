/*
 * Row view model for activities that wait on a dependency. The description is built from that
 * dependency when it is present and falls back to the base description otherwise, and the outcome
 * is shown as plain text.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities
{
    internal class WaitActivityViewModel : ActivityViewModel
    {
        public WaitActivityViewModel(ActivityListViewModel parentList, ref ActivityNode node)
            : base(parentList, ref node)
        {
        }

        public override TextBlock Description
        {
            get
            {
                var address = this.Node.WaitDependencyExtension;
                // The list creates this type only after finding a non-null wait dependency, but
                // the base description remains the fallback when it is null.
                if (!address.IsNull)
                {
                    return this.FormatWaitDependency(address);
                }
                else
                {
                    return base.Description;
                }
            }
        }

        public override TextBlock Outcome
        {
            get { return this.CreateTextBlock( new Run( this.Node.Outcome.ToString() ) ); }
        }
    }
}
