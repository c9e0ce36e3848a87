using PostSharp.Aspects;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    // The only copy of the filter (095) has the constructor the weaver rewrote (its depth argument, the hook of the
    // [Immutable] aspect). This gives the constructor without them and the hook, which has nothing to do unwoven.
    public partial class DeclaringTypeFilter
    {
        public DeclaringTypeFilter( bool requiresDeclaringType, params IQuickActionFilter[] declaringTypeFilters )
            : this( requiresDeclaringType, declaringTypeFilters, ConstructorDepth.Zero )
        {
        }

        private void OnInstanceConstructed()
        {
        }
    }
}
