using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Provides the list of quick actions exposed by a component.
    /// </summary>
    public interface IQuickActionProvider
    {
        /// <summary>
        /// Gets the list of quick actions exposed by this component.
        /// </summary>
        IEnumerable<IQuickAction> GetActions();
    }
}
