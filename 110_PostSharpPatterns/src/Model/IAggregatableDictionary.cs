namespace PostSharp.Patterns.Model
{
    interface IAggregatableDictionary : IAttachable
    {
        /// <summary>
        /// Gets the <see cref="RelationshipKind"/> used between this object and its items.
        /// </summary>
        RelationshipKind ItemsRelationship { get; }
    }
}
