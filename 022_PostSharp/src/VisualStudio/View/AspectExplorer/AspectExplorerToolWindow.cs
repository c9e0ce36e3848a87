/*
 * Hosts the explorer control in a Visual Studio tool window and wires up its context-menu commands
 * once the imported services are ready. The constructor creates the services holder and the
 * control, makes the control the window content, and then chains OnPackageInitializedAsync onto
 * the services' asynchronous initialization. That handler reports feature usage, fetches the menu
 * command service and registers the commands. Most of them set or test the grouping and sort
 * options of the two panels. Close and Dispose both dispose the control, and Close also closes the
 * window frame.
 */
#region Usings
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.View.MenuCommands;
using PostSharp.VisualStudio.View.MenuCommands.Web;
using PostSharp.VisualStudio.View.Options.General;
using Task = System.Threading.Tasks.Task;
#endregion

namespace PostSharp.VisualStudio.View.AspectExplorer;

/// <summary>
/// The Guid identifies this tool window class to Visual Studio.
/// </summary>
[Guid("30D6CDDF-5198-40A6-8ED8-946AC973989F")]
[ThreadAffine]
public class AspectExplorerToolWindow : ToolWindowPane
{
    /// <summary>
    /// Created once in the constructor, shown as Content, and handed to the copy-name and navigate
    /// commands.
    /// </summary>
    private readonly AspectExplorerControl control;
    /// <summary>
    /// Its asynchronous initialization is what triggers command registration.
    /// </summary>
    private readonly ImportedServices services;

    [DispatchToVsThread]
    private Task OnPackageInitializedAsync()
    {
        MetricsUtilities.ReportFeatureUsage( "AspectExplorerToolWindow" );

        OleMenuCommandService menuCommandService = this.services.MenuCommandService;

        // With no service imported, the handler logs the problem and returns without registering
        // anything, so the context menu gets no handlers from this window.
        if ( menuCommandService == null )
        {
            TraceUtility.TraceError( $"Cannot get {nameof(IMenuCommandService)} for {nameof(AspectExplorerToolWindow)}." );

            return Task.CompletedTask;
        }

        // Add context menu commands.
        menuCommandService.AddCommand( new AspectExplorerOptionsMenuCommand( 1028, (options) => options.LowerPanelSortOrder = CodeSortOrder.Alphabetically,
            (options) => options.LowerPanelSortOrder == CodeSortOrder.Alphabetically ) );

        // The three lower-panel sort commands cover Alphabetically, ByObjectAccess and
        // ByObjectType.
        menuCommandService.AddCommand( new AspectExplorerOptionsMenuCommand( 1030, (options) => options.LowerPanelSortOrder = CodeSortOrder.ByObjectAccess,
            (options) => options.LowerPanelSortOrder == CodeSortOrder.ByObjectAccess ) );

        menuCommandService.AddCommand( new AspectExplorerOptionsMenuCommand( 1029, (options) => options.LowerPanelSortOrder = CodeSortOrder.ByObjectType,
            (options) => options.LowerPanelSortOrder == CodeSortOrder.ByObjectType ) );

        // Four upper-panel grouping commands follow, one for each CodeGrouping value used here.
        menuCommandService.AddCommand( new AspectExplorerOptionsMenuCommand( 776, (options) => options.UpperPanelGrouping = CodeGrouping.Namespace,
            (options) => options.UpperPanelGrouping == CodeGrouping.Namespace ) );

        menuCommandService.AddCommand( new AspectExplorerOptionsMenuCommand( 775, (options) => options.UpperPanelGrouping = CodeGrouping.NamespaceType,
            (options) => options.UpperPanelGrouping == CodeGrouping.NamespaceType ) );

        menuCommandService.AddCommand( new AspectExplorerOptionsMenuCommand( 778, (options) => options.UpperPanelGrouping = CodeGrouping.ProjectNamespace,
            (options) => options.UpperPanelGrouping == CodeGrouping.ProjectNamespace ) );

        menuCommandService.AddCommand( new AspectExplorerOptionsMenuCommand( 777, (options) => options.UpperPanelGrouping = CodeGrouping.ProjectNamespaceType,
            (options) => options.UpperPanelGrouping == CodeGrouping.ProjectNamespaceType ) );

        // The upper-panel sort commands use the same three sort values as the lower panel.
        menuCommandService.AddCommand( new AspectExplorerOptionsMenuCommand( 772, (options) => options.UpperPanelSortOrder = CodeSortOrder.Alphabetically,
            (options) => options.UpperPanelSortOrder == CodeSortOrder.Alphabetically ) );

        menuCommandService.AddCommand( new AspectExplorerOptionsMenuCommand( 774, (options) => options.UpperPanelSortOrder = CodeSortOrder.ByObjectAccess,
            (options) => options.UpperPanelSortOrder == CodeSortOrder.ByObjectAccess ) );

        menuCommandService.AddCommand( new AspectExplorerOptionsMenuCommand( 773, (options) => options.UpperPanelSortOrder = CodeSortOrder.ByObjectType,
            (options) => options.UpperPanelSortOrder == CodeSortOrder.ByObjectType ) );

        menuCommandService.AddCommand( new ShowOptionPageCommand<GeneralOptionsPage>( 518 ) );

        menuCommandService.AddCommand( new StartUiProgramMenuCommand( 549, "/license", false ) );

        menuCommandService.AddCommand(
            new OpenWebBrowserMenuCommand( 546, Links.Documentation, "AspectBrowser", null ) );

        // These two commands act on the control instance, so it must already exist when this
        // handler runs.
        menuCommandService.AddCommand( new CopyNameMenuCommand( this.control ) );

        menuCommandService.AddCommand( new NavigateMenuCommand( this.control ) );

        return Task.CompletedTask;
    }

    /// <summary>
    /// The control is disposed before the frame is closed. If Frame is null, only the error is
    /// logged, but the control has already been disposed.
    /// </summary>
    public void Close()
    {
        this.control.Dispose();

        var frame = (IVsWindowFrame) this.Frame;

        if ( frame != null )
        {
            frame.CloseFrame( 0x10100 );
        }
        else
        {
            TraceUtility.TraceError( $"Cannot close the tool window: frame is null." );
        }
    }

    protected override void Dispose( bool disposing )
    {
        // Disposes the control whatever the disposing flag says, so Close followed by Dispose
        // reaches the control twice.
        this.control.Dispose();
    }

    public AspectExplorerToolWindow() : base( null )
    {
        this.services = new ImportedServices();

        this.Caption = "PostSharp Explorer";
        this.BitmapResourceID = 308;
        this.BitmapIndex = 0;

        // The control is created before the continuation is scheduled, so the commands registered
        // later receive a non-null control.
        this.control = new AspectExplorerControl();

        // The continuation below takes no continuation options, so it runs however the
        // initialization task ends, including cancellation through the application-closing token.
        // It runs on TaskScheduler.Current.
        this.Content = this.control;

        // Asynchronously initialize tool window.
        this.services.WhenInitializedAsync( ApplicationClosingCancellation.Token ).ContinueWith( (_) => this.OnPackageInitializedAsync(),
            TaskScheduler.Current );
    }

    /// <summary>
    /// MenuCommandService carries VsImport and has a private setter. The window reads it only after
    /// WhenInitializedAsync has completed.
    /// </summary>
    [ThreadAffine]
    private class ImportedServices : AsyncInitializedObject
    {
        /// <summary>
        /// The field may still be null after initialization, which is why the handler checks it.
        /// </summary>
        private OleMenuCommandService menuCommandService;

        [VsImport]
        public OleMenuCommandService MenuCommandService
        {
            get => this.menuCommandService;
            private set => this.menuCommandService = value;
        }
    }
}
