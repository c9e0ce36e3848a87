/*
 * Identity mapping both ways, so expansion state is tracked per physical activity.
 */
using PostSharp.Frigate.FileFormat.Model;

namespace PostSharp.Frigate.Enumerators.NodeMapping
{
    public class TrivialNodeMapper : INodeMapper
    {
        public ActivityModel GetLogicalNode( ActivityModel node ) => node;

        public ActivityModel GetPhysicalNode( ActivityModel node ) => node;
    }
}
