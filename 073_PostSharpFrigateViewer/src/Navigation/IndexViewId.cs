/*
 * Identifies a navigation view over one IndexModel: it builds an IndexedActivityListViewModel
 * bound to itself and a navigation controller, and matches ids holding an equal index.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.Viewer.Activities;
using PostSharp.Frigate.Viewer.Activities.LogicalView;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Frigate.Viewer.Navigation
{
    [Immutable]
    public partial class IndexViewId : IViewId
    {
        public IndexModel Index { get; }

        protected IndexViewId( IndexModel index, ConstructorDepth __depth )
        {
            this.Index = index;

            // OnInstanceConstructed runs only at depth zero, so it fires once per instance rather
            // than once from each constructor in a chain.
            if (__depth.IsZero)
                this.OnInstanceConstructed();
        }

             
        public ActivityListViewModel CreateViewModel( INavigationController navigationController ) => new IndexedActivityListViewModel( this, navigationController );
        public bool Equals( IViewId other ) => other is IndexViewId indexViewId && this.Index.Equals( indexViewId.Index );
    }
}
