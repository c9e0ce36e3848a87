namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    /// <summary>
    /// A quick action filter that checks if any formal parameter is by reference.
    /// </summary>
    public class HasByRefParameter : CachableQuickActionFilter
    {
        /// <summary>
        /// The kind is all this class supplies, so it alone identifies the check described above.
        /// </summary>
        public override QuickActionFilterKind Kind => QuickActionFilterKind.HasByRefParameter;
    }
}
