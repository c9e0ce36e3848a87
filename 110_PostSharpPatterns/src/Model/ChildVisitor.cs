namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Visitor delegate for enumeration of aggregatable child objects.
    /// </summary>
    /// <param name="child">Child object.</param>
    /// <param name="childInfo">Kind of relationship between the parent and the child.</param>
    /// <param name="state">Custom state object supplied in to <see cref="IAggregatable.VisitChildren"/>.</param>
    /// <returns><see langword="true"/> if further children should be visited, or <see langword="false"/> to cancel enumeration.</returns>
    public delegate bool ChildVisitor(object child, ChildInfo childInfo, object state);
}
