/*
 * Lists the activities of a single index: the constructor keeps the index model and uses its name
 * as the description and caption, then calls Initialize, and CreateEnumerator builds an indexed
 * enumerator over that stored index.
 */
using PostSharp.Frigate.Enumerators;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.Viewer.Navigation;

namespace PostSharp.Frigate.Viewer.Activities.LogicalView
{
    class IndexedActivityListViewModel : BaseLogicalActivityListViewModel
    {
        private readonly IndexModel indexAddress;

        public IndexedActivityListViewModel(IndexViewId index, INavigationController navigationController) : base(navigationController)
        {
            this.indexAddress = index.Index;
            this.Description = index.Index.Name.ToString();
            Initialize();
        }

        public override string Caption => Description;

        /// <summary>
        /// The enumerator gets this view model and the index stored by the constructor.
        /// </summary>
        protected override ActivityVirtualEnumerator CreateEnumerator()
            => new IndexedActivityVirtualEnumerator(this, this.indexAddress);


    }
}
