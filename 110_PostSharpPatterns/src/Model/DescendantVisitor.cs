namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Visitor delegate for enumeration of aggregatable descendants.
    /// </summary>
    /// <param name="descendant">Descendant object.</param>
    /// <param name="childInfo">Kind of relationship between the direct ancestor and the descendant.</param>
    /// <param name="state">Custom state object supplied to the enumeration of descendants.</param>
    /// <returns><see cref="DescendantVisitorStatus"/> enumeration specifying which objects should be visited next.</returns>
    public delegate DescendantVisitorStatus DescendantVisitor(object descendant, ChildInfo childInfo, object state);
}
