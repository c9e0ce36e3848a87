/*
 * Hosts an explorer control in a Visual Studio tool window and wires its menu commands to shared
 * options, a model service and a go-to-declaration service. The constructor only builds the
 * control; the rest of the setup waits until OnPackageInitialized receives a composition service,
 * fills the imported fields and registers every command. Check-box commands go through
 * SetOptionInfo, which edits and saves an editable copy of the options and reads the live options
 * to set the checked state. Solution open and close events keep the control's solution in step
 * with the model service, and selection changes turn the navigate command on or off.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.Patterns.Aggregation;
using PostSharp.Settings;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.Sdk.User;
using PostSharp.VisualStudio.Interop;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using CodeGrouping = PostSharp.VisualStudio.Services.Configuration.CodeGrouping;
using CodeSortOrder = PostSharp.VisualStudio.Services.Configuration.CodeSortOrder;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    /// <summary>
    /// Aspect explorer tool window.
    /// </summary>
    [Guid("30D6CDDF-5198-40A6-8ED8-946AC973989F")]
    [ThreadAffine]
    public class AspectExplorerToolWindow : ToolWindowPane
    {
        /// <summary>
        /// Built in the constructor so that Window can return it before initialization. Its
        /// Solution is set at setup and then updated by the solution open and close handlers.
        /// </summary>
        [Reference] private readonly AspectExplorerControl control;
        [Reference] private OleMenuCommandService menuCommandService;
        /// <summary>
        /// The imported fields stay null until OnPackageInitialized calls SatisfyImportsOnce. Every
        /// handler that uses them is registered only after that call.
        /// </summary>
        [Import, Reference] private IOptionsService optionsService;
        [Import, Reference] private IModelService modelService;
        [Import, Reference] private IGoToDeclarationService codeLocationService;
        /// <summary>
        /// Only this command's reference is kept, so that the SelectionChanged handler can switch
        /// its Enabled state.
        /// </summary>
        [Reference] private OleMenuCommand navigateToCommand;
        [Import] private ILanguageAdapterFactory languageAdapterFactory;
        /// <summary>
        /// SetStatus reads this live instance, while DoWork edits an editable copy of it and saves
        /// that copy.
        /// </summary>
        [Reference] private IAspectExplorerOptions options;

        public AspectExplorerToolWindow() : base(null)
        {
            this.Caption = "PostSharp Explorer";
            this.BitmapResourceID = 308;
            this.BitmapIndex = 0;
            this.control = new AspectExplorerControl();
        }

        /// <summary>
        /// Window initialization.
        /// </summary>
        protected override void Initialize()
        {
            try
            {
                base.Initialize();

                // The rest of the setup is handed to OnPackageInitialized, which is the point
                // where the composition service and the imports it fills become available.
                GlobalServiceProvider.AddInitializeAction(this.OnPackageInitialized);
            }
            catch (Exception e)
            {
                // The failure is logged and then rethrown, so the caller still sees it. Every
                // handler below follows the same pattern.
                Tracing.ToolWindowsSource.Error.Write( "Failed to initialize aspect explorer tool window.", e );
                throw;
            }
        }
        
        private void OnPackageInitialized(ICompositionService compositionService)
        {
            MetricsUtilities.ReportFeatureUsage( "AspectExplorerToolWindow");

            // This must run first, because optionsService, modelService, codeLocationService and
            // languageAdapterFactory are null until it has run.
            compositionService.SatisfyImportsOnce(this);

            // This is cached before any check-box command is registered, since SetStatus
            // dereferences parent.options.
            this.options = this.optionsService.AspectExplorerOptions;

            // Both AddMenuCommand overloads add to this service, so it must be set before the
            // first call to either.
            this.menuCommandService = (OleMenuCommandService) this.GetService( typeof( IMenuCommandService ) );

            // Toggle example: ShowDetails is false; clicking sets the editable copy to true and
            // saves it. The next status query then returns true, so the item shows as checked.
            this.AddMenuCommand(517, options => options.ShowDetails = !options.ShowDetails,
                                options => options.ShowDetails);

            // These three commands share one property, and each one is checked when the property
            // equals its own value. Because the property holds a single value, at most one of the
            // three is checked, like a radio group.
            this.AddMenuCommand(1028, options => options.LowerPanelSortOrder = CodeSortOrder.Alphabetically,
                                options => options.LowerPanelSortOrder == CodeSortOrder.Alphabetically);
            this.AddMenuCommand(1030, options => options.LowerPanelSortOrder = CodeSortOrder.ByObjectAccess,
                                options => options.LowerPanelSortOrder == CodeSortOrder.ByObjectAccess);
            this.AddMenuCommand(1029, options => options.LowerPanelSortOrder = CodeSortOrder.ByObjectType,
                                options => options.LowerPanelSortOrder == CodeSortOrder.ByObjectType);

            // The four grouping commands follow the same pattern on UpperPanelGrouping.
            this.AddMenuCommand(776, options => options.UpperPanelGrouping = CodeGrouping.Namespace,
                options => options.UpperPanelGrouping == CodeGrouping.Namespace);
            this.AddMenuCommand(775, options => options.UpperPanelGrouping = CodeGrouping.NamespaceType,
                options => options.UpperPanelGrouping == CodeGrouping.NamespaceType);
            this.AddMenuCommand(778, options => options.UpperPanelGrouping = CodeGrouping.ProjectNamespace,
                                options => options.UpperPanelGrouping == CodeGrouping.ProjectNamespace);
            this.AddMenuCommand(777, options => options.UpperPanelGrouping = CodeGrouping.ProjectNamespaceType,
                options => options.UpperPanelGrouping == CodeGrouping.ProjectNamespaceType);

            // The upper panel sort commands repeat the lower panel sort pattern on
            // UpperPanelSortOrder.
            this.AddMenuCommand(772, options => options.UpperPanelSortOrder = CodeSortOrder.Alphabetically,
                options => options.UpperPanelSortOrder == CodeSortOrder.Alphabetically);
            this.AddMenuCommand(774, options => options.UpperPanelSortOrder = CodeSortOrder.ByObjectAccess,
                options => options.UpperPanelSortOrder == CodeSortOrder.ByObjectAccess);
            this.AddMenuCommand(773, options => options.UpperPanelSortOrder = CodeSortOrder.ByObjectType,
                options => options.UpperPanelSortOrder == CodeSortOrder.ByObjectType);

            // These use the plain overload, so they have no checked state.
            this.AddMenuCommand(518, this.ShowOptionsCommandHandler);
            this.AddMenuCommand(549, RegisterLicenseCommandHandler);
            this.AddMenuCommand(546, HelpContentCommandHandler);
            this.AddMenuCommand(769, CopyNameCommandHandler);
            // The navigate command is the only one whose returned command is stored.
            this.navigateToCommand = this.AddMenuCommand(768, this.NavigateCommandHandler);
            this.AddMenuCommand(512, RefreshCommandHandler);

            // This shows the current solution at once. The two events that follow keep the control
            // in step afterwards.
            this.control.Solution = modelService.Solution;
            this.modelService.SolutionClosed += OnSolutionClosed;
            this.modelService.SolutionOpened += OnSolutionOpened;
            // Enabled is recomputed on every selection change. Because && short-circuits, an empty
            // selection disables the command without calling the service. Otherwise the value is
            // assigned only after the availability check has completed.
            this.control.SelectionChanged += async () =>
                                         this.navigateToCommand.Enabled = 
                                            this.control.SelectedDeclaration != null &&
                                            await codeLocationService.IsGoToDeclarationAvailableAsync( this.control.SelectedDeclaration, CancellationToken.None);
        }

        /// <summary>
        /// Refresh is passed straight to the model service.
        /// </summary>
        private void RefreshCommandHandler(object sender, EventArgs e)
        {
            modelService.Refresh();
        }

        private void OnSolutionClosed( object sender, EventArgs e)
        {
            try
            {
                // Clearing the control's solution on close keeps it from showing the closed
                // solution.
                this.control.Solution = null;
            }
            catch (Exception exception)
            {
                Tracing.ToolWindowsSource.Error.Write( "Exception in OnSolutionClosed", exception );
                throw;
            }
        }
        
        private void OnSolutionOpened( object sender, EventArgs args)
        {
            try
            {
                this.control.Solution = this.modelService.Solution;
            }
            catch (Exception exception)
            {
                Tracing.ToolWindowsSource.Error.Write( "Exception in OnSolutionOpened", exception );
                throw;
            }
        }

        /// <summary>
        /// This handler and the license handler are static because they use no window state.
        /// </summary>
        private static void HelpContentCommandHandler(object sender, EventArgs e)
        {
            try
            {
                PostSharp.Settings.WebBrowser.OpenUrl( Links.Documentation, "AspectBrowser");
            }
            catch (Exception exception)
            {
                Tracing.ToolWindows.Error.Write( "Exception in HelpContentCommandHandler", exception );
                throw;
            }
        }

        private static void RegisterLicenseCommandHandler(object sender, EventArgs e)
        {
            try
            {
                UserSettings.StartUiProgram("/license");
            }
            catch (Exception exception)
            {
                Tracing.ToolWindows.Error.Write( "Exception in RegisterLicenseCommandHandler", exception );
                throw;
            }
        }

        private void ShowOptionsCommandHandler(object sender, EventArgs e)
        {
            try
            {
                this.optionsService.ShowGeneralOptionsPage();
            }
            catch (Exception exception)
            {
                Tracing.ToolWindows.Error.Write( "Exception in ShowOptionsCommandHandler", exception );
                throw;
            }
        }
        
        /// <summary>
        /// Returns the created command so that a caller can keep it, as is done for navigation.
        /// </summary>
        private OleMenuCommand AddMenuCommand(uint commandID, EventHandler eventHandler)
        {
            OleMenuCommand command = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet, commandID, eventHandler );
           
            this.menuCommandService.AddCommand(command);

            return command;
        }

        /// <summary>
        /// The status callback returns a nullable value. Null leaves the command's Checked state
        /// unchanged.
        /// </summary>
        delegate void ExecuteCommandCallback(IAspectExplorerOptions options);
        delegate bool? GetCommandStatusCallback(IAspectExplorerOptions options);

        /// <summary>
        /// Attaches check-box behavior to a menu command
        /// </summary>
        private void AddMenuCommand(uint commandID, ExecuteCommandCallback executeCommandCallback, GetCommandStatusCallback getCommandStatusHandler)
        {
            // One SetOptionInfo per command captures that command's callbacks. Its DoWork and
            // SetStatus are handed to MenuUtils.CreateMenuCommand together with the command ID.
            SetOptionInfo info = new SetOptionInfo( this, executeCommandCallback, getCommandStatusHandler );
            OleMenuCommand command =  MenuUtils.CreateMenuCommand( 
                GuidList.guidAspectPackageCmdSet, 
                commandID, 
                info.DoWork, 
                info.SetStatus);

            this.menuCommandService.AddCommand(command);
        }

        /// <summary>
        /// Binds a pair of option callbacks to the parent window, which gives each check-box
        /// command its own execute and status methods.
        /// </summary>
        [ThreadAffine]
        private class SetOptionInfo
        {
            [Reference] private readonly AspectExplorerToolWindow parent;
            private readonly ExecuteCommandCallback executeCommandHandler;
            private readonly GetCommandStatusCallback getCommandStatusCallback;

            public SetOptionInfo(AspectExplorerToolWindow parent, ExecuteCommandCallback executeCommandCallback, GetCommandStatusCallback getCommandStatusCallback)
            {
                this.parent = parent;
                this.executeCommandHandler = executeCommandCallback;
                this.getCommandStatusCallback = getCommandStatusCallback;
            }

            public void DoWork(object sender, EventArgs e)
            {
                try
                {
                    // The callback changes an editable copy, and the change is persisted only by
                    // Save. If the callback throws, Save is skipped and the exception is logged
                    // and rethrown.
                    IAspectExplorerOptions options = (IAspectExplorerOptions)this.parent.options.GetEditable();
                    this.executeCommandHandler(options);
                    options.Save();
                }
                catch (Exception exception)
                {
                    Tracing.ToolWindows.Error.Write( "Exception in SetOptionInfo.DoWork", exception );
                    throw;
                }
            }

            public void SetStatus(object sender, EventArgs e)
            {
                try
                {
                    // The live options are read here, not an editable copy, so the checked state
                    // reflects what has already been saved.
                    var value = this.getCommandStatusCallback(this.parent.options);
                    if (value.HasValue)
                        ((MenuCommand)sender).Checked = value.Value;
                }
                catch (Exception exception)
                {
                    Tracing.ToolWindows.Error.Write( "Exception in SetOptionInfo.SetStatus", exception );
                    throw;
                }
            }
        }

        private async void NavigateCommandHandler(object sender, EventArgs e)
        {
            try
            {
                // With no selected declaration, the command does nothing.
                if (this.control.SelectedDeclaration != null)
                {
                    MetricsUtilities.ReportFeatureUsage( "PostSharpExplorer.GoToDeclaration");
                    // Usage is reported before navigation, so it is counted even if navigation
                    // then fails.
                    await this.codeLocationService.GoToDeclarationAsync( this.control.SelectedDeclaration, CancellationToken.None );
                }
            }
            catch (Exception exception)
            {
                Tracing.ToolWindows.Error.Write( "Exception in NavigateCommandHandler", exception );
                throw;
            }
        }
        
        private void CopyNameCommandHandler(object sender, EventArgs e)
        {
            try
            {
                // With no declaration selected, the selected node's name is copied instead.
                if (control.SelectedDeclaration == null)
                {
                    Clipboard.SetText( control.SelectedNode.Name );
                }
                else
                {
                    // The adapter is chosen for each declaration. When none is found, the
                    // declaration's FullName is copied; otherwise the adapter's class-view name
                    // with no options is copied.
                    ILanguageAdapter languageAdapter = languageAdapterFactory.GetLanguageAdapter( control.SelectedDeclaration );

                    if ( languageAdapter == null )
                    {
                        Clipboard.SetText( control.SelectedDeclaration.FullName );
                    }
                    else
                    {
                        Clipboard.SetText( languageAdapter.GetClassViewName( control.SelectedDeclaration, ClassViewNameOptions.None ) );
                    }
                }
            }
            catch (Exception exception)
            {
                Tracing.ToolWindows.Error.Write( "Exception in CopyNameCommandHandler", exception );
                throw;
            }
        }
        
        /// <summary>
        /// The host displays the explorer control as this window's content.
        /// </summary>
        public override IWin32Window Window { get { return this.control; } }

        /// <summary>
        /// Closes the tool window.
        /// </summary>
        public void Close()
        {
            // When Frame is null, an error is traced instead of an exception being thrown.
            IVsWindowFrame frame = (IVsWindowFrame) this.Frame;
            
            if (frame != null)
            {
                frame.CloseFrame( 65792u );
            }
            else
            {
                TraceUtility.TraceError( "Cannot close the tool window: frame is null.");    
            }
        }
    }
}
