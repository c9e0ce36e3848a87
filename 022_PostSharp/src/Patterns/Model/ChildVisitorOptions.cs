using System;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Determines how to visit children.
    /// </summary>
    [Flags]
    public enum ChildVisitorOptions
    {
        /// <summary>
        /// Not set.
        /// </summary>
        None = 0,

        /// <summary>
        /// When calling <see cref="IAggregatable.VisitChildren"/>, 
        /// include the <see cref="RelationshipKind.ParentSurrogate"/> descendants.
        /// </summary>
        IncludeParentSurrogates = 1,

        ExcludeIndirectChildren = 2,



        AcquireUpgradableReaderAccess = 4,

        /// <summary>
        /// Copies the children of a collection before visiting them, so that the visitor never runs against a
        /// collection being changed.
        /// </summary>
        Snapshot = 8
    }

    /// <summary>
    /// Method called for each child visited by <see cref="IAggregatable.VisitChildren"/>.
    /// </summary>
    public delegate bool ChildVisitor( object child, ChildInfo childInfo, object state );
}
