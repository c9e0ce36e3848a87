/*
 * Lists the logical view of one root activity taken from a view id. The base list model is
 * initialized, then captioned and described from that activity, and walks it through a virtual
 * enumerator rooted there.
 */
using PostSharp.Frigate.Enumerators;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.Viewer.Navigation;

namespace PostSharp.Frigate.Viewer.Activities.LogicalView
{
    internal class LogicalActivityListViewModel : BaseLogicalActivityListViewModel
    {
        private readonly ActivityModel rootActivity;

        public LogicalActivityListViewModel( LogicalViewId viewId, INavigationController navigationController )
            : base( navigationController )
        {
            this.rootActivity = viewId.RootActivity;

            this.Initialize();
            this.Caption = this.rootActivity.GetShortDescription();
            this.Description = this.rootActivity.Description.ToString();

        }

        /// <summary>
        /// Always one root: the activity from the view id.
        /// </summary>
        protected override int GetRootsCount() => 1;

        protected override ActivityVirtualEnumerator CreateEnumerator()
        {
            // The enumerator starts from the stored root activity.
            return new LogicalActivityVirtualEnumerator( this, this.rootActivity );
        }

    }
}
