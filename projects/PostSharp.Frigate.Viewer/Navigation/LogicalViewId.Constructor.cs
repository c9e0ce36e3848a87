using PostSharp.Aspects;
using PostSharp.Frigate.FileFormat.Model;

namespace PostSharp.Frigate.Viewer.Navigation
{
    // 073's copy has the constructor the weaver rewrote (its depth argument, the hook of the [Immutable] aspect).
    // This gives the constructor that NavigationState calls, and the hook, which has nothing to do unwoven.
    public partial class LogicalViewId
    {
        public LogicalViewId( ActivityModel rootActivity )
            : this( rootActivity, ConstructorDepth.Zero )
        {
        }

        private void OnInstanceConstructed()
        {
        }
    }
}
