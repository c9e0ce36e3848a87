    using PostSharp.Extensibility;
    using PostSharp.Patterns.Threading;

    namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    /// <summary>
    /// Quick action filter for output parameters.
    /// </summary>
    [Immutable]
    [HasInherited]
    public class IsOutParameterFilter : CachableQuickActionFilter
    {
        /// <inheritdoc />
        public override QuickActionFilterKind Kind => QuickActionFilterKind.IsOutParameter;
    }
}
