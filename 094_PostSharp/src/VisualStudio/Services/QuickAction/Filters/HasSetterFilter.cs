    using PostSharp.Extensibility;
    using PostSharp.Patterns.Threading;

    namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    /// <summary>
    /// Quick action filter for properties that have a setter.
    /// </summary>
    [HasInherited]
    [Immutable]
    public class HasSetterFilter : CachableQuickActionFilter
    {
        /// <inheritdoc />
        public override QuickActionFilterKind Kind
        {
            get { return QuickActionFilterKind.HasSetter; }
        }
    }
}
