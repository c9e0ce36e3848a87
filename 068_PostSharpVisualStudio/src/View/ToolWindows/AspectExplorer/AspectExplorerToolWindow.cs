/*
 * Hosts the aspect explorer control as a Visual Studio tool window and wires up the window's menu
 * commands. The constructor only creates the control. The remaining setup waits until
 * GlobalServiceProvider runs OnPackageInitialized, which fills the MEF imports, reads the explorer
 * options and registers the commands with the menu command service. Option commands go through
 * SetOptionInfo: on execute it changes an editable options object and saves it, and on status it
 * reads the live options to set the item's check mark. The other commands call services for
 * navigation, refresh, clipboard, help and licensing, and most of them report exceptions through
 * ExceptionReporter instead of letting them escape.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Sdk.User;
using PostSharp.VisualStudio.Services;
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    [Guid( "30D6CDDF-5198-40A6-8ED8-946AC973989F" )]
    public class AspectExplorerToolWindow : ToolWindowPane
    {
        /// <summary>
        /// Created in the constructor, so Window can return it before the imports and commands
        /// exist.
        /// </summary>
        readonly AspectExplorerControl control;
        /// <summary>
        /// Assigned in OnPackageInitialized before any AddMenuCommand call; both overloads
        /// dereference it.
        /// </summary>
        OleMenuCommandService menuCommandService;
        
        /// <summary>
        /// This and the other [Import] fields stay null until SatisfyImportsOnce runs in
        /// OnPackageInitialized.
        /// </summary>
        [Import]
        IOptionsService optionsService;

        [Import]
        IModelService modelService;

        [Import]
        IGoToDeclarationService codeLocationService;

        /// <summary>
        /// Kept so the SelectionChanged handler can enable or disable navigation as the selection
        /// moves.
        /// </summary>
        OleMenuCommand navigateToCommand;

        [Import]
        private ILanguageAdapterFactory languageAdapterFactory;
        /// <summary>
        /// Read by SetOptionInfo at execute and status time, so it must be set before the option
        /// commands are registered.
        /// </summary>
        private IAspectExplorerOptions options;

        /// <summary>
        /// Receives the editable options object and changes it; SetOptionInfo.DoWork saves it
        /// afterwards.
        /// </summary>
        private delegate void ExecuteCommandCallback(IAspectExplorerOptions options);

        /// <summary>
        /// Returns the check state for a command; null means the menu item's Checked value is left
        /// unchanged.
        /// </summary>
        private delegate bool? GetCommandStatusCallback(IAspectExplorerOptions options);

        /// <summary>
        /// Sets the caption and the icon resource and index, and creates the hosted control; no
        /// services are touched here.
        /// </summary>
        public AspectExplorerToolWindow()
            : base( null )
        {
            this.Caption = "PostSharp Explorer";
            this.BitmapResourceID = 308;
            this.BitmapIndex = 0;

            // Create the window control.
            this.control = new AspectExplorerControl();
        }
        protected override void Initialize()
        {
            base.Initialize();

            // The imports and the menu service are not ready yet, so command setup is deferred to
            // a callback that receives the composition service.
            GlobalServiceProvider.AddInitializeAction( this.OnPackageInitialized );
        }

        private void OnPackageInitialized( ICompositionService compositionService )
        {
            // Satisfy imports of the window.
            AttributedModelServices.SatisfyImportsOnce( compositionService, this );
            
            // Must run before the commands below, because their status callbacks read this field.
            this.options = this.optionsService.AspectExplorerOptions;

            // Add commands.
            this.menuCommandService = (OleMenuCommandService) this.GetService( typeof(IMenuCommandService) );

            // Toggle pattern: execute flips ShowDetails and status returns its current value, so
            // the item shows a check mark while details are on.
            this.AddMenuCommand( PkgCmdIDList.cmdidShowDetails,
                                         ( options ) => options.ShowDetails = !options.ShowDetails,
                                         ( options ) => options.ShowDetails );


            // LOWER PANEL

            this.AddMenuCommand( PkgCmdIDList.groupByArtifactNameNone,
                                         ( options ) => options.LowerPanelGrouping = CodeGrouping.Namespace,
                                         ( options ) => options.LowerPanelGrouping == CodeGrouping.Namespace );

            // Each grouping or sort group works like a radio set: execute writes one enum value,
            // and status is true only for the command matching the stored value. For example,
            // choosing NamespaceType checks this item and unchecks the other three on the next
            // status query.
            this.AddMenuCommand( PkgCmdIDList.groupByArtifactNameArtifactType,
                                         ( options ) => options.LowerPanelGrouping = CodeGrouping.NamespaceType,
                                         ( options ) => options.LowerPanelGrouping == CodeGrouping.NamespaceType );

            this.AddMenuCommand( PkgCmdIDList.groupByArtifactNameProject,
                                         ( options ) => options.LowerPanelGrouping = CodeGrouping.ProjectNamespace,
                                         ( options ) => options.LowerPanelGrouping == CodeGrouping.ProjectNamespace );

            this.AddMenuCommand( PkgCmdIDList.groupByArtifactNameProjectArtifactType,
                                         ( options ) => options.LowerPanelGrouping = CodeGrouping.ProjectNamespaceType,
                                         ( options ) => options.LowerPanelGrouping == CodeGrouping.ProjectNamespaceType );

            // Sorting

            this.AddMenuCommand( PkgCmdIDList.sortByArtifactNameAlphabetically,
                                         ( options ) => options.LowerPanelSortOrder = CodeSortOrder.Alphabetically,
                                         ( options ) => options.LowerPanelSortOrder == CodeSortOrder.Alphabetically );

            this.AddMenuCommand( PkgCmdIDList.sortByArtifactNameByObjectAccess,
                                         ( options ) => options.LowerPanelSortOrder = CodeSortOrder.ByObjectAccess,
                                         ( options ) => options.LowerPanelSortOrder == CodeSortOrder.ByObjectAccess );

            this.AddMenuCommand( PkgCmdIDList.sortByArtifactNameByObjectType,
                                         ( options ) => options.LowerPanelSortOrder = CodeSortOrder.ByObjectType,
                                         ( options ) => options.LowerPanelSortOrder == CodeSortOrder.ByObjectType );


            // UPPER PANEL

            this.AddMenuCommand( PkgCmdIDList.groupByAspectTypeNone,
                                         ( options ) => options.UpperPanelGrouping = CodeGrouping.Namespace,
                                         ( options ) => options.UpperPanelGrouping == CodeGrouping.Namespace );

            this.AddMenuCommand( 775u,
                                         ( options ) => options.UpperPanelGrouping = CodeGrouping.NamespaceType,
                                         ( options ) => options.UpperPanelGrouping == CodeGrouping.NamespaceType );

            this.AddMenuCommand( PkgCmdIDList.groupByAspectTypeProject,
                                         ( options ) => options.UpperPanelGrouping = CodeGrouping.ProjectNamespace,
                                         ( options ) => options.UpperPanelGrouping == CodeGrouping.ProjectNamespace );

            this.AddMenuCommand( 777u,
                                         ( options ) => options.UpperPanelGrouping = CodeGrouping.ProjectNamespaceType,
                                         ( options ) => options.UpperPanelGrouping == CodeGrouping.ProjectNamespaceType );

            // Sorting.

            this.AddMenuCommand( PkgCmdIDList.sortByAspectTypeAlphabetically,
                                         ( options ) => options.UpperPanelSortOrder = CodeSortOrder.Alphabetically,
                                         ( options ) => options.UpperPanelSortOrder == CodeSortOrder.Alphabetically );

            this.AddMenuCommand( PkgCmdIDList.sortByAspectTypeByObjectAccess,
                                         ( options ) => options.UpperPanelSortOrder = CodeSortOrder.ByObjectAccess,
                                         ( options ) => options.UpperPanelSortOrder == CodeSortOrder.ByObjectAccess );

            this.AddMenuCommand( PkgCmdIDList.sortByAspectTypeByObjectType,
                                         ( options ) => options.UpperPanelSortOrder = CodeSortOrder.ByObjectType,
                                         ( options ) => options.UpperPanelSortOrder == CodeSortOrder.ByObjectType );


            // The rest.

            this.AddMenuCommand( PkgCmdIDList.cmdidShowOptions, this.ShowOptionsCommandHandler );
            // Static handlers are passed as method groups; they need no instance state.
            this.AddMenuCommand( PkgCmdIDList.cmdidBuyPostSharp, RegisterLicenseCommandHandler );
            this.AddMenuCommand( PkgCmdIDList.cmdidHelp, HelpContentCommandHandler );
            this.AddMenuCommand( PkgCmdIDList.cmdidCopyName, this.CopyNameCommandHandler );
            // Only this command's OleMenuCommand is kept, for the selection handler below.
            this.navigateToCommand = this.AddMenuCommand( PkgCmdIDList.cmdidNavigateToDeclaration, this.NavigateCommandHandler );
            this.AddMenuCommand( PkgCmdIDList.cmdidRefresh, this.RefreshCommandHandler );
            
            // Initialize the model.
            this.control.Solution = this.modelService.Solution;

            // Navigation is enabled only when a declaration is selected and the go-to-declaration
            // service reports it as reachable; selecting a node with no declaration disables it.
            this.control.SelectionChanged += () => { this.navigateToCommand.Enabled = this.control.SelectedDeclaration != null && this.codeLocationService.IsGoToDeclarationAvailable(this.control.SelectedDeclaration); };
        }

        void RefreshCommandHandler(object sender, EventArgs e)
        {
            // Unlike the other handlers, this one has no try/catch, so an exception thrown
            // synchronously by RefreshAsync is not reported here.
            this.modelService.RefreshAsync();
        }

        static void HelpContentCommandHandler(object sender, EventArgs e)
        {
            try
            {
                // Only the exception's message is reported, not its stack.
                WebBrowser.OpenUrl(Links.Documentation, "AspectBrowser");
            }
            catch (Exception exception)
            {
                ExceptionReporter.Report(string.Format("Could not open the browser to display the documentation: {0}", exception.Message));
            }
        }

        static void RegisterLicenseCommandHandler(object sender, EventArgs e)
        {
            try
            {
                // Starts the user program with the "/license" argument; a failure to launch is
                // reported instead of thrown.
                UserSettings.StartUserProgram("/license", false);
            }
            catch (Exception exception)
            {
                ExceptionReporter.Report(string.Format("Could not register a license: {0}", exception.Message));
            }
        }

        void ShowOptionsCommandHandler(object sender, EventArgs e)
        {
            try
            {
                this.optionsService.ShowGeneralOptionsPage();
            }
            catch (Exception exception)
            {
                ExceptionReporter.Report( string.Format( "Could not show the option page: {0}", exception.Message ) );
            }
        }

        /// <summary>
        /// Overload for plain commands: no status handler is supplied (null). It returns the
        /// command so the caller can keep it.
        /// </summary>
        OleMenuCommand AddMenuCommand( uint commandID, EventHandler eventHandler )
        {
            OleMenuCommand menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet, commandID, eventHandler, null );
            this.menuCommandService.AddCommand( menuCommand );
            return menuCommand;
        }

        /// <summary>
        /// Overload for option-backed commands: it wraps both callbacks in a SetOptionInfo and
        /// passes its SetStatus where the plain overload passes null.
        /// </summary>
        void AddMenuCommand( uint commandID, ExecuteCommandCallback executeCommandCallback, GetCommandStatusCallback getCommandStatusHandler )
        {
            SetOptionInfo setOption = new SetOptionInfo( this, executeCommandCallback, getCommandStatusHandler );

            OleMenuCommand menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet, commandID,
                                                                              setOption.DoWork,
                                                                              setOption.SetStatus );

            this.menuCommandService.AddCommand( menuCommand );
        }

        /// <summary>
        /// Binds one execute/status callback pair to the window, so every option command gets its
        /// own handlers while sharing the window's options field.
        /// </summary>
        class SetOptionInfo
        {
            readonly AspectExplorerToolWindow parent;
            readonly ExecuteCommandCallback executeCommandHandler;
            readonly GetCommandStatusCallback getCommandStatusCallback;

            public SetOptionInfo(AspectExplorerToolWindow parent, ExecuteCommandCallback executeCommandCallback, GetCommandStatusCallback getCommandStatusCallback)
            {
                this.parent = parent;
                this.executeCommandHandler = executeCommandCallback;
                this.getCommandStatusCallback = getCommandStatusCallback;
            }

            public void DoWork( object sender, EventArgs e )
            {
                try
                {
                    // The callback changes the object returned by GetEditable, then Save commits
                    // it. If the callback throws, Save is skipped and the exception is reported.
                    IAspectExplorerOptions options = (IAspectExplorerOptions) this.parent.options.GetEditable();
                    executeCommandHandler( options );
                    options.Save();
                }
                catch( Exception exception )
                {
                    // The whole exception is formatted here, not just its Message as in the other
                    // handlers.
                    ExceptionReporter.Report( string.Format( "Catastrophic failure: {0}", exception ) );
                }
            }

            public void SetStatus( object sender, EventArgs e )
            {
                try
                {
                    // The status is read from the window's options field itself, not from an
                    // editable object.
                    bool? checkedValue = getCommandStatusCallback(parent.options);

                    // A null result leaves the item's previous Checked value untouched.
                    if ( checkedValue != null )
                        ( (MenuCommand) sender ).Checked = checkedValue.Value;
                }
                catch(Exception exception)
                {
                    ExceptionReporter.Report( string.Format( "Catastrophic failure: {0}", exception ) );
                }
            }
           
        }

        /// <summary>
        /// The null check covers invocation while nothing is selected, even though the selection
        /// handler usually disables the command then.
        /// </summary>
        private void NavigateCommandHandler( object sender, EventArgs e )
        {
            try
            {
                if ( this.control.SelectedDeclaration != null )
                {
                    this.codeLocationService.GoToDeclaration( this.control.SelectedDeclaration );
                }
            }
            catch ( Exception exception )
            {
                ExceptionReporter.Report( string.Format( "Could not navigate to the selection: {0}", exception.Message ) );
            }
        }

        /// <summary>
        /// Three cases: with no declaration selected, the node's Name is copied; with a declaration
        /// but no language adapter, its FullName is copied; otherwise the adapter's class-view name
        /// is copied, using ClassViewNameOptions.None.
        /// </summary>
        private void CopyNameCommandHandler( object sender, EventArgs e )
        {
            try
            {
                if ( this.control.SelectedDeclaration == null )
                {
                    Clipboard.SetText( this.control.SelectedNode.Name );
                }
                else
                {
                    ILanguageAdapter languageAdapter = this.languageAdapterFactory.GetLanguageAdapter(this.control.SelectedDeclaration);
                    if ( languageAdapter == null )
                    {
                        Clipboard.SetText(this.control.SelectedDeclaration.FullName);
                    } 
                    else
                    {
                        Clipboard.SetText( languageAdapter.GetClassViewName( this.control.SelectedDeclaration, ClassViewNameOptions.None ) );
                    }
                 
                }
            }
            catch ( Exception exception )
            {
                ExceptionReporter.Report( string.Format( "Could not access the clipboard: {0}", exception.Message ) );
            }
        }



        /// <summary>
        /// The shell hosts the WinForms control returned here as the window's content.
        /// </summary>
        public override IWin32Window Window
        {
            get { return this.control; }
        }

        /// <summary>
        /// Closes through the pane's frame; if Frame is not an IVsWindowFrame, an error is traced
        /// and nothing closes.
        /// </summary>
        public void Close()
        {
            IVsWindowFrame frame = this.Frame as IVsWindowFrame;

            if (frame != null)
            {
                // Close the tool window.
                frame.CloseFrame(65792u);
            }
            else
            {
                HQ.TraceUtility.TraceError("Cannot close the tool window: frame is null.");
            }
        }
    }
}
