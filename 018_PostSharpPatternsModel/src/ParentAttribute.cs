namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Custom attribute that can be applied to a field or an automatic property
    /// to indicate that the field or property contains a parent of the type that
    /// carries the <b>Aggregatable</b> custom attribute. The <b>Child</b> custom attribute
    /// ensures that the parent-child are properly set.
    /// </summary>
    /// <remarks>
    /// <para>The <b>Parent</b> attribute can only be applied to fields and automatic properties.</para>
    /// </remarks>
    public sealed class ParentAttribute : MemberRelationshipAttribute
    {
        /// <summary>
        /// Marker only; all validation is inherited from MemberRelationshipAttribute.
        /// </summary>
        public ParentAttribute()
        {
        }
    }
}
