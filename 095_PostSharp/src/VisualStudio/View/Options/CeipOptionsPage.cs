/*
 * Hosts a Windows Forms options control inside a Visual Studio dialog page. The control is built
 * on first use, its imports and those of any composite items are filled from the shell's
 * composition service, and it is then initialized. The page's activate, apply and close events are
 * forwarded to the control, and the overrides post any exception instead of letting it reach the
 * shell. CeipOptionsPage is a concrete page that supplies the feedback control.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.View.Wpf;
using DrawingPoint = System.Drawing.Point;

namespace PostSharp.VisualStudio.View.Options
{
    [Guid( "FFD3B786-8375-48F8-B29B-12C86DED6A1C" )]
    [ComVisible( true )]
    [ThreadAffine]
    public class OptionsHostPageBase : DialogPage, IServiceProvider
    {
        /// <summary>
        /// Stays null until the OptionsControl getter first runs.
        /// </summary>
        [Child]
        private OptionsControl options;

        [Browsable( false )]
        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        protected override IWin32Window Window
        {
            get
            {
                try
                {
                    // Reading the property builds the control on first use; if that fails, the
                    // error is posted and no window is returned.
                    return this.OptionsControl;
                }
                catch ( Exception e )
                {
                    ExceptionHandler.PostException( e );
                    return null;
                }
            }
        }

        public override System.ComponentModel.ISite Site
        {
            set
            {
                try
                {
                    base.Site = value;

                    // Imports on the page can only be satisfied once a site exists, since
                    // GetService depends on it; without a component model this step is skipped.
                    if ( this.GetService( typeof( SComponentModel ) ) is IComponentModel model )
                    {
                        model.DefaultCompositionService.SatisfyImportsOnce( this );
                    }
                }
                catch ( Exception e )
                {
                    ExceptionHandler.PostException( e );
                }
            }
            get
            {
                return base.Site;
            }
        }

        /// <summary>
        /// The base returns null, so a subclass has to override it; otherwise the getter below
        /// fails when it sets Location.
        /// </summary>
        virtual protected OptionsControl CreateUserControl()
        {
            return null;
        }

        public OptionsControl OptionsControl
        {
            get
            {
                // The order matters: create, position, satisfy imports on the control and on each
                // composite item, then Initialize, so that Initialize can use the imported parts.
                // The cast throws if the composition service is unavailable.
                if ( this.options == null )
                {
                    this.options = this.CreateUserControl();
                    this.options.Location = new DrawingPoint( 0, 0 );

                    var model = (IComponentModel)this.GetService( typeof( SComponentModel ) );
                    model.DefaultCompositionService.SatisfyImportsOnce( this.options );

                    if ( this.options is CompositeOptionsControl compositeOption )
                    {
                        foreach ( var item in compositeOption.Items )
                        {
                            model.DefaultCompositionService.SatisfyImportsOnce( item );
                        }
                    }

                    this.options.Initialize();
                }
                return this.options;
            }
        }

        protected override void OnActivate( System.ComponentModel.CancelEventArgs e )
        {
            try
            {
                base.OnActivate( e );
                // The environment font is applied again on each activation.
                this.OptionsControl.Font = VsShellUtilities.GetEnvironmentFont( this );
                this.OptionsControl.OnActivated();
            }
            catch ( Exception ex )
            {
                ExceptionHandler.PostException( ex );
            }
        }

        protected override void OnApply( PageApplyEventArgs e )
        {
            try
            {
                base.OnApply( e );
                this.OptionsControl.OnApply();
            }
            catch ( Exception ex )
            {
                ExceptionHandler.PostException( ex );
            }
        }

        protected override void OnClosed( EventArgs e )
        {
            try
            {
                // The control is told first, before the base page handles closing.
                this.OptionsControl.OnClosed();
                base.OnClosed( e );
            }
            catch ( Exception ex )
            {
                ExceptionHandler.PostException( ex );
            }
        }

        /// <summary>
        /// The explicit interface member delegates to the page's own GetService.
        /// </summary>
        object IServiceProvider.GetService( Type serviceType )
        {
            return this.GetService( serviceType );
        }


    }

    [Guid( "7FB3E9AD-D539-46B9-BFA7-EBA70CD60BE6" )]
    [ComVisible( true )]
    public class CeipOptionsPage : OptionsHostPageBase
    {
        public const string Name = "Feedback";

        protected override OptionsControl CreateUserControl()
        {
            return new CeipOptionsControl();
        }
    }
}
