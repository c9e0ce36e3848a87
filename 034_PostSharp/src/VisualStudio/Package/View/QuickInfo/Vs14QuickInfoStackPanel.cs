using System.Windows.Controls;
using Microsoft.VisualStudio.Language.Intellisense;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package.View.QuickInfo
{
    /// <summary>
    /// Panel used for quick info.
    /// </summary>
    [ThreadAffine]
    public class Vs14QuickInfoStackPanel : StackPanel, IInteractiveQuickInfoContent
    {

        /// <summary>
        /// Gets a value indicating whether the mouse is over the quick info panel.
        /// </summary>
        public bool IsMouseOverAggregated => this.IsMouseOver;

        /// <summary>
        /// Gets a value indicating whether the quick info panel should stay open as long as the mouse is over it.
        /// </summary>
        public bool KeepQuickInfoOpen => false;
    }
}
