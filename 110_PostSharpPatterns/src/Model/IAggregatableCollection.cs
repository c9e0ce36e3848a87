namespace PostSharp.Patterns.Model
{
    interface IAggregatableCollection : IAttachable
    {
        /// <summary>
        /// Gets the <see cref="RelationshipKind"/> used between this object and its items.
        /// </summary>
        RelationshipKind ItemsRelationship { get; }
    }
}
