/*
 * Hosts the wizard in a Visual Studio dialog window, copying the inner control's result onto the
 * window as it closes and moving keyboard focus to the first focusable element each time the
 * window is activated.
 */
using System;
using System.Linq;
using PostSharp.Settings.Wizard;
using PostSharp.Extensibility;
using System.Windows.Interop;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;
using System.ComponentModel;
using System.Windows.Input;

namespace PostSharp.VisualStudio.View.Dialogs
{
    [ThreadAffine, Aggregatable]
    public partial class VsWizardWindow : Microsoft.VisualStudio.PlatformUI.DialogWindow
    {
        public VsWizardWindow()
        {
            this.InitializeComponent();
        }

        protected override void OnClosing( CancelEventArgs e )
        {
            this.DialogResult = this.control.DialogResult;
            base.OnClosing( e );
        }

        protected override void OnActivated( EventArgs e )
        {
            base.OnActivated( e );
            // Focus moves after the base activation handling, to the start of the tab order.
            var ctreq = new TraversalRequest( FocusNavigationDirection.First );
            this.MoveFocus( ctreq );
        }
    }
}
