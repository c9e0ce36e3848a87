/*
 * Hosts the aspect explorer control in a Visual Studio tool window and wires up its toolbar and
 * menu commands. The constructor builds the control and sets the caption, bitmap and toolbar.
 * Services are fetched later, in OnPackageInitialized, which Initialize schedules through
 * GlobalServiceProvider. That callback registers every command and then hands the model's solution
 * to the control. Option commands go through SetOptionInfo, which changes the shared general
 * options, saves them, and reports each command's checked state from those same options. The
 * remaining handlers act on the control's selected declaration, the model or the options page.
 */
namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using global::System.ComponentModel.Design;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using PostSharp.VisualStudio.Model;
    using PostSharp.VisualStudio.Services;
    using PostSharp.VisualStudio.Services.Language;
    using PostSharp.VisualStudio.Utils;
    using Sdk.User;

    [Guid( "90E2DD3F-0C07-44DF-A7AF-9EE67039762A" )]
    public class AspectExplorerToolWindow : ToolWindowPane
    {
        /// <summary>
        /// The WinForms control shown by the pane; it is created once in the constructor and
        /// returned by Window.
        /// </summary>
        private readonly AspectExplorerControl control;
        /// <summary>
        /// Assigned in OnPackageInitialized before any AddMenuCommand call, because both overloads
        /// add commands to it; registering commands before that assignment would hit a null
        /// service.
        /// </summary>
        private OleMenuCommandService menuCommandService;

        /// <summary>
        /// These four services stay null until OnPackageInitialized runs, so every handler that
        /// uses them depends on that callback having happened first.
        /// </summary>
        private IOptionsService optionsService;
        private IModelService modelService;
        private ICodeLocationService codeLocationService;
        private ILanguageAdapterFactory languageAdapterFactory;

        /// <summary>
        /// Sets only the window's appearance and creates the control; no service is used here
        /// because none has been resolved yet.
        /// </summary>
        public AspectExplorerToolWindow()
            : base( null )
        {
            this.Caption = "Aspect Browser";

            this.BitmapResourceID = 301;
            this.BitmapIndex      = 0;

            this.control = new AspectExplorerControl();

            // The toolbar is identified by the package command set plus an id, and its buttons are
            // the commands registered later against that same command set.
            this.ToolBar         = new CommandID( GuidList.guidAspectPackageCmdSet, 0x1001 );
            this.ToolBarLocation = (int) VSTWT_LOCATION.VSTWT_TOP;
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Defers service lookup and command wiring to OnPackageInitialized, which receives the
            // site service provider.
            GlobalServiceProvider.AddInitializeAction( this.OnPackageInitialized );
        }

        private void OnPackageInitialized( IServiceProvider site )
        {
            // The service fields are filled first because the command callbacks and the final
            // Solution assignment read them.
            ServiceProviderHelper.GetService( site, out this.optionsService );
            ServiceProviderHelper.GetService( site, out this.modelService );
            ServiceProviderHelper.GetService( site, out this.codeLocationService );
            ServiceProviderHelper.GetService( site, out this.languageAdapterFactory );
          
            // Taken from the pane's own GetService rather than from the site; the cast expects an
            // OleMenuCommandService.
            this.menuCommandService = (OleMenuCommandService) this.GetService( typeof(IMenuCommandService) );

            // Toggle other menu items state.
            this.AddMenuCommand( 515u, delegate( IGeneralOptions options ) { options.ShowTextMarkers = !options.ShowTextMarkers; }
                , delegate( IGeneralOptions options ) { return options.ShowTextMarkers; } );

            // Like the command above it, each toggle negates a boolean option and reports the new
            // value as the checked state, so the menu check follows the stored option.
            this.AddMenuCommand( 517u, delegate( IGeneralOptions options ) { options.ShowDetails = !options.ShowDetails; }
                , delegate( IGeneralOptions options ) { return options.ShowDetails; } );

           
            // Each grouping or sort command writes one enum value and reports itself as checked
            // when the option equals that value, so at most one item in a group shows checked. For
            // example, choosing 1031 sets LowerPanelGrouping to NamespaceType, which unchecks
            // 1032, 1034 and 1033.
            this.AddMenuCommand( 1032u
                , delegate( IGeneralOptions options ) { options.LowerPanelGrouping = CodeGrouping.Namespace; }
                , delegate( IGeneralOptions options ) { return options.LowerPanelGrouping == CodeGrouping.Namespace; } );

            this.AddMenuCommand( 1031u
                , delegate( IGeneralOptions options ) { options.LowerPanelGrouping = CodeGrouping.NamespaceType; }
                , delegate( IGeneralOptions options ) { return options.LowerPanelGrouping == CodeGrouping.NamespaceType; } );

            this.AddMenuCommand( 1034u
                , delegate( IGeneralOptions options ) { options.LowerPanelGrouping = CodeGrouping.ProjectNamespace; }
                , delegate( IGeneralOptions options ) { return options.LowerPanelGrouping == CodeGrouping.ProjectNamespace; } );

            this.AddMenuCommand( 1033u
                , delegate( IGeneralOptions options ) { options.LowerPanelGrouping = CodeGrouping.ProjectNamespaceType; }
                , delegate( IGeneralOptions options ) { return options.LowerPanelGrouping == CodeGrouping.ProjectNamespaceType; } );

            
            this.AddMenuCommand( 1028u
                , delegate( IGeneralOptions options ) { options.LowerPanelSortOrder = CodeSortOrder.Alphabetically; }
                , delegate( IGeneralOptions options ) { return options.LowerPanelSortOrder == CodeSortOrder.Alphabetically; } );

            this.AddMenuCommand( 1030u
                , delegate( IGeneralOptions options ) { options.LowerPanelSortOrder = CodeSortOrder.ByObjectAccess; }
                , delegate( IGeneralOptions options ) { return options.LowerPanelSortOrder == CodeSortOrder.ByObjectAccess; } );

            this.AddMenuCommand( 1029u
                , delegate( IGeneralOptions options ) { options.LowerPanelSortOrder = CodeSortOrder.ByObjectType; }
                , delegate( IGeneralOptions options ) { return options.LowerPanelSortOrder == CodeSortOrder.ByObjectType; } );

            
            // Same pattern for the upper panel, with its own command ids and its own options.
            this.AddMenuCommand( 776u
                , delegate( IGeneralOptions options ) { options.UpperPanelGrouping = CodeGrouping.Namespace; }
                , delegate( IGeneralOptions options ) { return options.UpperPanelGrouping == CodeGrouping.Namespace; } );

            this.AddMenuCommand( 775u
                , delegate( IGeneralOptions options ) { options.UpperPanelGrouping = CodeGrouping.NamespaceType; }
                , delegate( IGeneralOptions options ) { return options.UpperPanelGrouping == CodeGrouping.NamespaceType; } );

            this.AddMenuCommand( 778u
                , delegate( IGeneralOptions options ) { options.UpperPanelGrouping = CodeGrouping.ProjectNamespace; }
                , delegate( IGeneralOptions options ) { return options.UpperPanelGrouping == CodeGrouping.ProjectNamespace; } );

            this.AddMenuCommand( 777u
                , delegate( IGeneralOptions options ) { options.UpperPanelGrouping = CodeGrouping.ProjectNamespaceType; }
                , delegate( IGeneralOptions options ) { return options.UpperPanelGrouping == CodeGrouping.ProjectNamespaceType; } );

           
            this.AddMenuCommand( 772u
                , delegate( IGeneralOptions options ) { options.UpperPanelSortOrder = CodeSortOrder.Alphabetically; }
                , delegate( IGeneralOptions options ) { return options.UpperPanelSortOrder == CodeSortOrder.Alphabetically; } );

            this.AddMenuCommand( 774u
                , delegate( IGeneralOptions options ) { options.UpperPanelSortOrder = CodeSortOrder.ByObjectAccess; }
                , delegate( IGeneralOptions options ) { return options.UpperPanelSortOrder == CodeSortOrder.ByObjectAccess; } );

            this.AddMenuCommand( 773u
                , delegate( IGeneralOptions options ) { options.UpperPanelSortOrder = CodeSortOrder.ByObjectType; }
                , delegate( IGeneralOptions options ) { return options.UpperPanelSortOrder == CodeSortOrder.ByObjectType; } );

            
            // These handlers go through the EventHandler overload, which passes no status
            // callback, so these items get no checked state.
            this.AddMenuCommand( 518, this.ShowOptionsCommandHandler );
            this.AddMenuCommand( 549, RegisterLicenseCommandHandler );
            this.AddMenuCommand( 546, HelpContentCommandHandler );

            this.AddMenuCommand( 769, this.CopyNameCommandHandler );
            this.AddMenuCommand( 768, this.NavigateCommandHandler );
            this.AddMenuCommand( 512, this.RefreshCommandHandler );

            this.AddMenuCommand( 551, PostSharpHQCommandHandler );

            // Done last, after all commands exist; the control receives the solution held by the
            // model service.
            this.control.Solution = this.modelService.Solution;
        }

        private static void PostSharpHQCommandHandler( object sender, EventArgs e )
        {
           // Starts the user program with a null argument, unlike the license command, which
           // passes "/license".
           UserSettings.StartUserProgram(null);
        }
        
        private void RefreshCommandHandler( object sender, EventArgs e )
        {
            // Delegates entirely to the model service; the control is not touched here.
            this.modelService.Refresh();
        }

        [ExceptionHandler]
        private static void HelpContentCommandHandler( object sender, EventArgs e )
        {
            WebBrowser.OpenUrl( Links.Documentation, "AspectBrowser" );
        }

        [ExceptionHandler]
        private static void RegisterLicenseCommandHandler( object sender, EventArgs e )
        {
            UserSettings.StartUserProgram( "/license" );
        }

        [ExceptionHandler]
        private void ShowOptionsCommandHandler( object sender, EventArgs e )
        {
            this.optionsService.ShowGeneralOptionsPage();
        }

        /// <summary>
        /// Registers a command that has an execute handler but no status callback.
        /// </summary>
        private void AddMenuCommand( uint commandID, EventHandler eventHandler )
        {
            OleMenuCommand menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet, commandID, eventHandler, null );
            this.menuCommandService.AddCommand( menuCommand );
        }

        /// <summary>
        /// Both callbacks receive the current general options: one changes them, the other returns
        /// the checked state, or null to leave it unchanged.
        /// </summary>
        private delegate void ExecuteCommandCallback( IGeneralOptions options );

        private delegate bool? GetCommandStatusCallback( IGeneralOptions options );

        /// <summary>
        /// Binds one command's execute and status callbacks to the pane, so the OLE command can
        /// reach the pane's options service when it is invoked.
        /// </summary>
        private class SetOptionInfo
        {
            private readonly AspectExplorerToolWindow parent;
            private readonly ExecuteCommandCallback executeCommandHandler;
            private readonly GetCommandStatusCallback getCommandStatusCallback;

            public SetOptionInfo( AspectExplorerToolWindow parent, ExecuteCommandCallback executeCommandCallback,
                                  GetCommandStatusCallback getCommandStatusCallback )
            {
                this.parent = parent;
                this.executeCommandHandler = executeCommandCallback;
                this.getCommandStatusCallback = getCommandStatusCallback;
            }

            [ExceptionHandler]
            public void DoWork( object sender, EventArgs e )
            {
                // Options are read from the service on each call rather than captured, and they
                // are saved right after the change, so every command's change is stored
                // immediately.
                this.executeCommandHandler( this.parent.optionsService.GeneralOptions );
                this.parent.optionsService.GeneralOptions.Save();
            }

            [ExceptionHandler]
            public void SetStatus( object sender, EventArgs e )
            {
                // A null result leaves Checked as it was; the sender is cast to the MenuCommand
                // whose status is being queried.
                bool? status = this.getCommandStatusCallback( this.parent.optionsService.GeneralOptions );
                if ( status != null )
                {
                    ( (MenuCommand) sender ).Checked = status.Value;
                }
            }
        }

        private void AddMenuCommand( uint commandID, ExecuteCommandCallback executeCommandCallback,
                                    GetCommandStatusCallback getCommandStatusHandler )
        {
            // Each command gets its own SetOptionInfo, which is kept alive by the two delegates
            // handed to the command.
            SetOptionInfo info = new SetOptionInfo( this, executeCommandCallback, getCommandStatusHandler );


            OleMenuCommand menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet, commandID,
                                                                     info.DoWork, info.SetStatus );

            this.menuCommandService.AddCommand( menuCommand );
        }

        [ExceptionHandler]
        private void NavigateCommandHandler( object sender, EventArgs e )
        {
            // Does nothing when no declaration is selected or when the code location service
            // returns no position for it.
            if ( this.control.SelectedDeclaration != null )
            {
                ICodePosition codePosition = this.codeLocationService.GetCodePosition( this.control.SelectedDeclaration );
                if ( codePosition != null )
                {
                    codePosition.NavigateTo();
                }
            }
        }

        [ExceptionHandler]
        private void CopyNameCommandHandler( object sender, EventArgs e )
        {
            if ( this.control.SelectedDeclaration != null )
            {
                // Prefers the language adapter's class-view name; when no adapter is found for the
                // declaration, the full name is copied instead.
                ILanguageAdapter languageAdapter = this.languageAdapterFactory.GetLanguageAdapter( this.control.SelectedDeclaration );
                if (  languageAdapter== null)
                {
                  Clipboard.SetText(this.control.SelectedDeclaration.FullName );
                  return;
                }

                Clipboard.SetText(languageAdapter.GetClassViewName( this.control.SelectedDeclaration, ClassViewNameOptions.None ) );
            }
        }

        /// <summary>
        /// The hosted control is what the tool window frame displays as the pane's content.
        /// </summary>
        public override System.Windows.Forms.IWin32Window Window
        {
            get { return this.control; }
        }

        public void Close()
        {
            // Closes through the window frame when one is present; with no frame the call does
            // nothing.
            IVsWindowFrame windowFrame = (IVsWindowFrame) this.Frame;

            if ( windowFrame != null )
            {
                windowFrame.CloseFrame( 0x10100u );
            }
        }
    }
}
