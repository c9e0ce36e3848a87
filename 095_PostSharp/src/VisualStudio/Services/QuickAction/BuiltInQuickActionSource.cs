/*
 * Exposes, as a MEF-exported IQuickActionSource, every IQuickActionRule export that the
 * composition container injects, and returns that injected sequence as given.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Provides built-in <see cref="IQuickActionRule"/>.
    /// </summary>
    [Export( typeof(IQuickActionSource) )]
    [Immutable]
    class BuiltInQuickActionSource : IQuickActionSource
    {
        /// <summary>
        /// Held as a reference, not an owned child, within this Immutable object.
        /// </summary>
        [Reference]
        private readonly IEnumerable<IQuickActionRule> quickActionFactories;

        [ImportingConstructor]
        public BuiltInQuickActionSource( [ImportMany] IEnumerable<IQuickActionRule> quickActionFactories )
        {
            this.quickActionFactories = quickActionFactories;
        }

        /// <inheritdoc />
        public IEnumerable<IQuickActionRule> GetQuickActions()
        {
            // The sequence is neither copied nor filtered, so callers enumerate the injected rules
            // directly.
            return this.quickActionFactories;
        }
    }
}
