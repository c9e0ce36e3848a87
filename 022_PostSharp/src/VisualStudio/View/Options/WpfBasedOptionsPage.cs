/*
 * Shows a WPF UserControl in a Visual Studio options dialog page, building it from the subclass's
 * CreateWpfControl on first access to Child and then reusing it. The dialog's activate and apply
 * events become parameterless hooks for subclasses, while loading and saving settings storage are
 * sealed as no-ops.
 */
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Threading;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.VisualStudio.View.Options
{
    [ComVisible( true )]
    [ThreadAffine]
    [Guid( "B36C9E78-B5EA-4E4E-9680-3A9D731C8524" )]
    public abstract class WpfBasedOptionsPage : UIElementDialogPage
    {
        private UserControl wpfControl;

        protected abstract UserControl CreateWpfControl { get; }

        protected sealed override UIElement Child
        {
            get
            {
                // The control is built once and cached, so the Loaded handler is attached only one
                // time.
                if ( this.wpfControl == null )
                {
                    UserControl control = this.CreateWpfControl;
                    control.Loaded += ( sender, e ) => this.OnLoaded();
                    this.wpfControl = control;
                }

                return this.wpfControl;
            }
        }

        protected virtual void OnLoaded()
        {
        }

        public sealed override void LoadSettingsFromStorage()
        {
        }

        public sealed override void SaveSettingsToStorage()
        {
        }

        protected sealed override void OnActivate( CancelEventArgs e )
        {
            base.OnActivate( e );
            this.OnActivated();
        }

        protected virtual void OnActivated()
        {
        }

        protected virtual void OnApply()
        {
        }

        protected sealed override void OnApply( PageApplyEventArgs e )
        {
            // The base apply handling runs before the subclass hook.
            base.OnApply( e );
            this.OnApply();
        }
    }
}
