/*
 * Visual Studio tool window titled "PostSharp Assistant" that creates its WinForms Assist control
 * in the constructor and hands it to the shell through the Window property. On disposal the base
 * pane is disposed first, then the control; the control field is cleared, so a repeated call skips
 * it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;

namespace PostSharp.VisualStudio.View.ToolWindows.Assist
{
  [Guid( "1739EBD0-04F4-40C2-9E36-7FCE3B798BC8" )]
  public class AssistToolWindow : ToolWindowPane
  {
    private AssistControl control;

    public AssistToolWindow()
      : base( null )
    {
      this.BitmapResourceID = 308;
      this.BitmapIndex = 0;

      this.Caption = "PostSharp Assistant";
      control = new AssistControl();
    }

    public override IWin32Window Window
    {
      get { return this.Control; }
    }

    public AssistControl Control => this.control;

    protected override void Dispose( bool disposing )
    {
      base.Dispose( disposing );

      if ( disposing )
      {
        if ( this.Control != null )
        {
          this.Control.Dispose();
          this.control = null;
        }
      }
    }
  }
}
