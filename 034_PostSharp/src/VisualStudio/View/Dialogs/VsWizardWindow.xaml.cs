/*
 * Hosts a wizard control in a Visual Studio dialog window. Property-change notifications are
 * suspended while layout is measured, the wizard's outcome is passed to the window on closing, and
 * each activation moves focus to the first element.
 */
using System.Windows;
using System.Windows.Input;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.ForwardedXaml.PlatformUI;

namespace PostSharp.VisualStudio.View.Dialogs
{
    /// <summary>
    /// Interaction logic for VsWizardWindow.xaml
    /// </summary>
    [ThreadAffine]
    public partial class VsWizardWindow : DialogWindow
    {
        public VsWizardWindow()
        {
            this.InitializeComponent();
        }

        protected override Size MeasureOverride( Size availableSize )
        {
            NotifyPropertyChangedServices.SuspendEvents();
            var result = base.MeasureOverride( availableSize );
            NotifyPropertyChangedServices.ResumeEvents();
            return result;
        }
        
        protected override void OnClosing( System.ComponentModel.CancelEventArgs e )
        {
            // The window's result is copied from the hosted control, so ShowDialog returns the
            // wizard's outcome.
            this.DialogResult = this.control.DialogResult;
            base.OnClosing( e );
        }

        protected override void OnActivated( System.EventArgs e )
        {
            base.OnActivated( e );
            // Focus moves to the first element in tab order on every activation.
            MoveFocus( new TraversalRequest( FocusNavigationDirection.First ) );
        }
    }
}
