/*
 * Hosts a WinForms options control inside a Visual Studio dialog page. The control is built on
 * first access, its MEF imports are filled through the shell's component model, and then it is
 * initialized. After that, the page forwards activate, apply and close events to it.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows.Forms;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Windows.Forms.Integration;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;


namespace PostSharp.VisualStudio.View.Options
{
  [ThreadAffine]
  public class OptionsHostPageBase<TControl> : DialogPage, IServiceProvider
    where TControl : OptionsControl, new()
  {
    [Child]
    private TControl options;

    /// <summary>
    /// Hidden from serialization and the property grid so the hosted control is not treated as a
    /// persisted page setting.
    /// </summary>
    [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
    [Browsable( false )]
    protected override IWin32Window Window
    {
      get { return this.OptionsControl; }
    }

    public TControl OptionsControl
    {
      get
      {
        if ( this.options == null )
        {
          this.options = new TControl { Location = new Point( 0, 0 ) };

          // Imports are satisfied before Initialize below so it can use them. A composite's child
          // items are composed one by one because SatisfyImportsOnce fills only the imports of the
          // object it is given.
          IComponentModel componentModel = (IComponentModel) this.GetService( typeof(SComponentModel) );
          componentModel.DefaultCompositionService.SatisfyImportsOnce( this.options );

          CompositeOptionsControl compositeControl = this.options as CompositeOptionsControl;
          if ( compositeControl != null )
          {
            foreach ( OptionsControl item in compositeControl.Items )
            {
              componentModel.DefaultCompositionService.SatisfyImportsOnce( item );
            }
          }

          this.options.Initialize();
        }

        return this.options;
      }
    }

    protected override void OnActivate( CancelEventArgs e )
    {
      base.OnActivate( e );
      // The environment font is reapplied on each activation. Passing this works because the page
      // exposes GetService through the explicit IServiceProvider implementation below.
      this.OptionsControl.Font = VsShellUtilities.GetEnvironmentFont( this );
      this.OptionsControl.OnActivated();
    }

    protected override void OnApply( PageApplyEventArgs e )
    {
      base.OnApply( e );
      this.OptionsControl.OnApply();
    }

    protected override void OnClosed( EventArgs e )
    {
      this.OptionsControl.OnClosed();
      base.OnClosed( e );
    }

    object IServiceProvider.GetService( Type serviceType )
    {
      return this.GetService( serviceType );
    }
  }

  [Guid( "9071F1DC-407F-4617-A1EC-4B28AA5F5234" )]
  [ThreadAffine]
  public class CompiledImagesOptionsPage : OptionsHostPageBase<CompiledImagesOptionsControl>
  {
    public const string Name = "Compiled Images";
  }
}
