/*
 * Exports a quick info source that reuses the base QuickInfoSource behavior but turns off mouse
 * tracking and builds its content in a Vs14QuickInfoStackPanel.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;
using Microsoft.VisualStudio.Language.Intellisense;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.View.QuickInfo;

namespace PostSharp.VisualStudio.Package.View.QuickInfo
{
    [Export(typeof(IQuickInfoSource))]
    [ThreadAffine]
    internal class Vs14QuickInfoSource : QuickInfoSource
    {

        protected override bool RequiresMouseTracking => false;

        protected override StackPanel CreateStackPanel()
        {
            // That panel reports KeepQuickInfoOpen as false.
            return new Vs14QuickInfoStackPanel();
        }
    }
}
