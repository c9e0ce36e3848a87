/*
 * Exposes every IQuickActionRule that MEF imports into the constructor as this source's quick
 * actions. The sequence is stored as given and returned by each GetQuickActions call.
 */
namespace PostSharp.VisualStudio.Services.QuickAction
{
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;

    [Export( typeof(IQuickActionSource) )]
    [Immutable]
    internal class BuiltInQuickActionSource : IQuickActionSource
    {
        /// <summary>
        /// Marked as a reference, so the aggregation model does not treat the imported rules as
        /// children owned by this source.
        /// </summary>
        [Reference]
        private readonly IEnumerable<IQuickActionRule> quickActionFactories;

        [ImportingConstructor]
        public BuiltInQuickActionSource( [ImportMany] IEnumerable<IQuickActionRule> quickActionFactories )
        {
            this.quickActionFactories = quickActionFactories;
        }

        public IEnumerable<IQuickActionRule> GetQuickActions()
        {
            return this.quickActionFactories;
        }
    }
}
