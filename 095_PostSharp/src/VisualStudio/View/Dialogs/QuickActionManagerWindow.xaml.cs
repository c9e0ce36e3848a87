/*
 * Code-behind for a window that lists quick actions. It reports its use, builds the XAML content,
 * and then, outside the designer, gets its provider through the Visual Studio MEF composition
 * service and binds the list to the provider's actions.
 */
namespace PostSharp.VisualStudio.View.Dialogs
{
    using Microsoft.VisualStudio.ComponentModelHost;
    using Microsoft.VisualStudio.Shell;
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.Settings.Ceip;
    using PostSharp.VisualStudio.Services.QuickAction;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    [HasInherited]
    [ThreadAffine]
    public partial class QuickActionManagerWindow 
    {
        [Import]
        [Reference]
        private QuickActionProvider quickActionProvider;

        public QuickActionManagerWindow()
        {
            MetricsUtilities.ReportFeatureUsage( "QuickActionManagerWindow" );
            this.InitializeComponent();
            // In the designer, only the XAML layout is built and no actions are loaded.
            if ( System.ComponentModel.DesignerProperties.GetIsInDesignMode( this ) ) return;
            IComponentModel componentModel = (IComponentModel) ServiceProvider.GlobalProvider.GetService( typeof(SComponentModel) );
            // This must run before the next line, because it sets quickActionProvider, which is
            // null until then.
            componentModel.DefaultCompositionService.SatisfyImportsOnce( this );
            // The actions are fetched once, when the window is built, and the call cannot be
            // cancelled.
            this.list.ItemsSource = this.quickActionProvider.GetActions( CancellationToken.None );
        }
    }
}
