/*
 * Defines how a virtual activity enumerator asks which nodes are expanded and records expanding a
 * node.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities
{
    public interface IActivityVirtualExpandState
    {
        bool IsExpanded(ActivityAddress node);

        void Expand(int index, ActivityAddress activity, ActivityAddress parent);
    }
}
