/*
 * Hosts the assistant's WPF control in a Visual Studio tool window pane, which builds the control
 * in its constructor and exposes it through Control so callers can pass content into it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using Microsoft.VisualStudio.Shell;

namespace PostSharp.VisualStudio.View.Assistant
{
    [Guid("1739EBD0-04F4-40C2-9E36-7FCE3B798BC8")]
    [ThreadAffine]
    public class AssistantToolWindow : ToolWindowPane
    {
        [Child] private AssistantControl control;

        public AssistantToolWindow() : base(null)
        {
            this.BitmapResourceID = 308;
            this.BitmapIndex = 0;
            this.Caption = "PostSharp Assistant";
            this.control = new AssistantControl();
            this.Content = this.control;
        }

        public AssistantControl Control => this.control;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The field is cleared only on an explicit dispose, after the base pane has finished
            // disposing.
            if (disposing && this.Control != null)
            {
                this.control = null;
            }
        }
    }
}
