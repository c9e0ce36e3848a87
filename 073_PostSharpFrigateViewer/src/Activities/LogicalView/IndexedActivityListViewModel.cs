using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities.LogicalView
{
    class IndexedActivityListViewModel : BaseLogicalActivityListViewModel
    {
        private readonly RecordAddress<IndexRecord> indexAddress;

        public IndexedActivityListViewModel(RecordAddress<IndexRecord> index, INavigationController tabFactory) : base(tabFactory)
        {
            // The address has to be stored before Initialize runs, because Initialize can reach
            // CreateEnumerator, which reads it.
            this.indexAddress = index;
            Initialize();
        }

        public override string Caption => Description;

        /// <summary>
        /// Each call makes a new enumerator over the same stored index, so the list is always
        /// driven by that index.
        /// </summary>
        protected override ActivityVirtualEnumerator CreateEnumerator()
            => new IndexedActivityVirtualEnumerator(this, this.indexAddress);


    }
}
