/*
 * Hosts a WinForms control derived from OptionsControl as a Visual Studio options page. The
 * control is built on the first read of OptionsControl, given its MEF imports from the shell's
 * component model, and then initialized. The page's Window returns it, and the page's activate,
 * apply and close events are relayed to it.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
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


        /// <summary>
        /// Hidden from the designer and the property browser; returning OptionsControl makes the
        /// page display the lazily built control.
        /// </summary>
        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden ), Browsable( false )]
        protected override IWin32Window Window => this.OptionsControl;


        public TControl OptionsControl
        {
            get
            {
                // The control is built once per page, and later reads return the cached instance.
                if ( options == null )
                {
                    options = new TControl { Location = new System.Drawing.Point( 0, 0 ) };

                    IComponentModel componentModel = (IComponentModel) GetService( typeof(SComponentModel) );
                    componentModel.DefaultCompositionService.SatisfyImportsOnce( options );

                    // A composite control's children are separate objects, so each child gets its
                    // own SatisfyImportsOnce call before Initialize runs.
                    var compositeOptionsControl = options as CompositeOptionsControl;
                    if ( compositeOptionsControl != null )
                    {
                        foreach ( OptionsControl childOptions in compositeOptionsControl.Items )
                        {
                            componentModel.DefaultCompositionService.SatisfyImportsOnce( childOptions );
                        }
                    }

                    options.Initialize();
                }

                return options;
            }
        }

        protected override void OnActivate(CancelEventArgs e)
        {
            base.OnActivate(e);

            // The environment font is reapplied on every activation, not only when the control is
            // created.
            OptionsControl.Font = VsShellUtilities.GetEnvironmentFont(this);
            OptionsControl.OnActivated();
        }

        protected override void OnApply( PageApplyEventArgs e )
        {
            base.OnApply( e );

            OptionsControl.OnApply();
        }

        /// <summary>
        /// The control is notified before the base page handles closing.
        /// </summary>
        protected override void OnClosed( EventArgs e )
        {
            OptionsControl.OnClosed();
            base.OnClosed( e );
        }

        /// <summary>
        /// Forwards to DialogPage's GetService, the same lookup the OptionsControl getter uses to
        /// reach SComponentModel.
        /// </summary>
        object IServiceProvider.GetService( Type serviceType )
        {
            return GetService( serviceType );
        }
    }
}
