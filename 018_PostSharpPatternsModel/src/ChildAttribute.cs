namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Custom attribute that can be applied to a field or an automatic property
    /// to indicate that the field or property contains a child of the type that
    /// carries the <b>Aggregatable</b> custom attribute. The aggregation custom attributes
    /// ensures that the parent-child are properly set.
    /// </summary>
    /// <remarks>
    /// <para>The <see cref="ChildAttribute"/> attribute can only be applied to fields and automatic properties.</para>
    /// </remarks>
    /// <seealso cref="AggregatableAttribute"/>
    public sealed class ChildAttribute : MemberRelationshipAttribute
    {
        /// <summary>
        /// Null means the user never set IsParentSurrogate, which GetRelationshipKind keeps
        /// distinct from an explicit false.
        /// </summary>
        private bool? isParentSurrogate;

        public ChildAttribute()
        {
            this.ItemsRelationship = RelationshipKind.ChildOrParentSurrogate;
        }

        /// <summary>
        /// Determines whether this item is a parent of other parent.
        /// </summary>
        public bool IsParentSurrogate
        {
            // An unset value reads as false, hiding the difference that GetRelationshipKind relies
            // on.
            get { return this.isParentSurrogate.GetValueOrDefault(); }
            set { this.isParentSurrogate = value; }
        }

        /// <summary>
        /// Unset maps to ChildOrParentSurrogate, true to ParentSurrogate, false to Child.
        /// </summary>
        internal RelationshipKind GetRelationshipKind()
        {
            if (this.isParentSurrogate == null)
            {
                return RelationshipKind.ChildOrParentSurrogate;
            }
            else
            {
                return this.isParentSurrogate.Value ? RelationshipKind.ParentSurrogate : RelationshipKind.Child;
            }
        }

        public RelationshipKind ItemsRelationship { get; set; }

        public bool DisableBehaviorPropagation { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this relationship should not be analyzed by the build-time diagnostic
        /// reporting cyclic dependency between parents and inconsistent parent flags.
        /// Setting the attribute to <c>true</c> is typically necessary when the relationship creates a false cyclical
        /// dependency or an unintentional repetitive pattern. Contact support with the reported error for further information.
        /// </summary>
        public bool DisableBuildTimeValidation { get; set; }
    }
}
