using PostSharp.Frigate.FileFormat.Model;

namespace PostSharp.Frigate.Enumerators.NodeMapping
{
    /// <summary>
    /// Maps a node of an activity tree to the node that stands for it in a view (its logical node), and back.
    /// </summary>
    public interface INodeMapper
    {
        ActivityModel GetLogicalNode( ActivityModel node );

        ActivityModel GetPhysicalNode( ActivityModel node );
    }
}
