/*
 * Hosts a WinForms options control of type TControl inside a Visual Studio options page and
 * creates it lazily. On first access the control is placed at the origin, its MEF imports and
 * those of each composite child are satisfied, and then Initialize runs. The page forwards its
 * activate, apply and close events to the control.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.Options
{
    [ThreadAffine]
    public class OptionsHostPageBase<TControl> : DialogPage, IServiceProvider
        where TControl : OptionsControl, new()
    {
        [Child]
        private TControl options;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected override IWin32Window Window
        {
            get { return OptionsControl; }
        }

        public TControl OptionsControl
        {
            get
            {
                // Window and all three event overrides read this property, so any of them can
                // build the control, including OnClosed on a page that was never shown.
                if (this.options == null)
                { 
                    this.options = new TControl { Location = new Point(0, 0) };
                    IComponentModel componentModel = (IComponentModel)this.GetService(typeof(SComponentModel));
                    componentModel.DefaultCompositionService.SatisfyImportsOnce(this.options);

                    if (this.options is CompositeOptionsControl)
                    {
                        CompositeOptionsControl composite = (CompositeOptionsControl)(object)this.options;

                        foreach (OptionsControl control in composite.Items)
                        {
                            // Each child item is composed on its own before the composite is
                            // initialized.
                            componentModel.DefaultCompositionService.SatisfyImportsOnce(control);
                        }
                    }
                    
                    // Initialize runs after all imports are satisfied, so it can use imported
                    // members.
                    this.options.Initialize();
                }

                return this.options;
            }
        }

        protected override void OnActivate(System.ComponentModel.CancelEventArgs e)
        {
            base.OnActivate(e);
            // The font is reapplied on every activation to match the current environment font.
            this.OptionsControl.Font = VsShellUtilities.GetEnvironmentFont(this);
            this.OptionsControl.OnActivated();
        }

        protected override void OnApply(PageApplyEventArgs e)
        {
            base.OnApply(e);
            this.OptionsControl.OnApply();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The control is notified before the base close runs, the reverse of the activate and
            // apply order.
            this.OptionsControl.OnClosed();
            base.OnClosed(e);
        }

        #region IServiceProvider Members

        /// <summary>
        /// Exposes the page's own service lookup, which is what lets the page be passed to
        /// GetEnvironmentFont.
        /// </summary>
        object IServiceProvider.GetService(Type serviceType)
        {
            return this.GetService(serviceType);
        }

        #endregion
    }
}
