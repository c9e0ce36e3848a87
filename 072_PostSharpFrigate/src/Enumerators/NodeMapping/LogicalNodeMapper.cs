/*
 * Maps an activity to its logical activity, so every segment of an async method maps to that
 * method's activity, and maps an async context back to its first child.
 */
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Enumerators.NodeMapping
{
    public class LogicalNodeMapper : INodeMapper
    {
        public ActivityModel GetLogicalNode(ActivityModel node)
        {
            return node.LogicalActivity;
        }

        public ActivityModel GetPhysicalNode( ActivityModel node)
        {
            if ( node.ActivityKind.IsAsyncContext() )
            {
                return node.FirstChild;
            }
            return node;
        }
    }
}
