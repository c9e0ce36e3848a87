    using System.Collections.Generic;
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Threading;

    namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    /// <summary>
    /// Quick action filter for matching the location type (e.g. Field, Property).
    /// </summary>
    [Immutable]
    [HasInherited]
    public class LocationTypeFilter : StringFilterBase
    {
        /// <summary>
        /// Gets the list of supported types.
        /// </summary>
        public ISet<string> Types { get { return this.strings; } }

        /// <inheritdoc />
        public override QuickActionFilterKind Kind => QuickActionFilterKind.LocationType;
    }
}
