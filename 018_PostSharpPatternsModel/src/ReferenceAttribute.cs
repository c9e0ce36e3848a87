namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Custom attribute that can be applied to a field or an automatic property
    /// to indicate that the field or property contains a reference to an object but that
    /// the relationship is not parent-child but e.g. subscribing to events.
    /// When you don't specify any attribute, all types are considered
    /// a soft reference. 
    /// </summary>
    /// <remarks>
    /// You can also specify an explicit attribute if you want the
    /// relationship of a field of a child type to be considered a reference and not parent.
    /// </remarks>
    public sealed class ReferenceAttribute : MemberRelationshipAttribute
    {
        /// <summary>
        /// Marker only; an explicit reference overrides the default that would otherwise classify a
        /// child-typed field.
        /// </summary>
        public ReferenceAttribute()
        {
        }
    }
}
