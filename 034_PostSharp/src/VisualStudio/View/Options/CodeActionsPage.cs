/*
 * Registers a WPF-based options page that hosts a CodeActionsControl and, when the user applies
 * the options, tells that control to commit its pending checkbox changes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.View.Options.CodeActions;

namespace PostSharp.VisualStudio.View.Options
{
  [Guid( "C325F70A-AF29-4DC0-ADF2-908178F53B32" )]
  [ComVisible( true )]
  [ThreadAffine]
  class CodeActionsPage : WpfBasedOptionsPage
  {
    public const string Name = "Code Actions";

    /// <summary>
    /// The cast expects Child to be the control built by CreateWpfControl; any other control type
    /// throws InvalidCastException.
    /// </summary>
    public CodeActionsControl TypedChild => (CodeActionsControl) this.Child;

    protected override UserControl CreateWpfControl => new CodeActionsControl();

    protected override void OnApply()
    {
      this.TypedChild.ApplyCheckboxChanges();
    }
  }
}
