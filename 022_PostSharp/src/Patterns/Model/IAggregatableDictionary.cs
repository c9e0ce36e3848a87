/*
 * An attachable, aggregatable dictionary that also reports the relationship kind of its items.
 */
namespace PostSharp.Patterns.Model
{
    internal interface IAggregatableDictionary : IAttachable, IAggregatable
    {
        RelationshipKind ItemsRelationship { get; }
    }
}
