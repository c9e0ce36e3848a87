/*
 * Stack panel usable as interactive QuickInfo content; it reports mouse-over from its own
 * IsMouseOver and never asks to keep the QuickInfo open.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Microsoft.VisualStudio.Language.Intellisense;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.QuickInfo
{
  [ThreadAffine]
  public class QuickInfoStackPanel : StackPanel, IInteractiveQuickInfoContent
  {
    public bool IsMouseOverAggregated => this.IsMouseOver;

    public bool KeepQuickInfoOpen => false;
  }
}
