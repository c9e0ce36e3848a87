/*
 * Puts the assistant in a Visual Studio tool window. The pane creates an AssistanceControl, whose
 * designer-built ElementHost holds the WPF control, and gives it to the shell through Window.
 * WpfControl lets callers such as the assistance service reach that WPF control.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace PostSharp.VisualStudio.Package.View.Assistance
{
    public partial class AssistanceControl : UserControl
    {
        public AssistanceControl()
        {
            InitializeComponent();

        }

        public AssistanceWpfControl WpfControl
        {
            get { return this.WpfControl1; }
        }
    }

    [Guid( "1739EBD0-04F4-40C2-9E36-7FCE3B798BC8" )]
    public class AssistanceToolWindow : ToolWindowPane
    {
        private AssistanceControl control;


        public AssistanceToolWindow() : base( null )
        {
            this.BitmapResourceID = 308;
            this.BitmapIndex = 0;
            this.Caption = "PostSharp Assistant";
            this.control = new AssistanceControl();
        }
        public override IWin32Window Window
        {
            get { return this.Control; }
        }

        public AssistanceControl Control
        {
            get { return this.control; }
        }



        /// <summary>
        /// Disposes the base pane first, then the owned control, and clears the field so Control
        /// returns null afterwards.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );

            if ( disposing && this.Control != null )
            {
                this.Control.Dispose();
                this.control = null;
            }
        }
    }
}
