/*
 * Hosts a Visual Studio tool window whose content is an AspectExplorerControl, and wires up its
 * toolbar and context commands. Setup happens in two stages. The constructor sets the caption,
 * icon and toolbar. Initialize defers the rest to OnPackageInitialized, which receives a service
 * provider, fetches the options, model and code services, and registers the commands. Option
 * commands go through SetOptionInfo, which passes the current GeneralOptions to a per-command
 * callback, saves them after a change, and sets the menu check mark from a status callback. The
 * other commands act on the control's selected declaration, or open dialogs, help or the license
 * program.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.View.ToolWindows;
using System.ComponentModel.Design;
using System.Windows.Forms;
using PostSharp.VisualStudio.View.Dialogs;
using System.Diagnostics;
using PostSharp.Sdk.User;

// This file implements the tool window displayed in the package.

namespace PostSharp.VisualStudio
{
    // In order to be loadable by Visual Studio, this pane must be properly registered with
    // the registration utility.
    [Guid("da6ea4cb-a0fb-49f3-803c-16ae710ac197")]
    public class AspectExplorerToolWindow : ToolWindowPane
    {
        /// <summary>
        /// Created in the constructor and returned from Window, so it exists before any service is
        /// available; its Solution is filled in only at the end of OnPackageInitialized.
        /// </summary>
        private readonly AspectExplorerControl control;
        /// <summary>
        /// Set in OnPackageInitialized before the first AddMenuCommand call, and both overloads add
        /// their commands to it.
        /// </summary>
        private OleMenuCommandService menuCommandService;
        private OleMenuCommand diagnosticModeMenuItem;
        private OleMenuCommand reportBugMenuItem;
        /// <summary>
        /// Holds the command returned by AddMenuCommand so that ThrowExceptionStatusHandler can
        /// reach it.
        /// </summary>
        private OleMenuCommand throwExceptionMenuItem;
        /// <summary>
        /// Read through the parent reference in SetOptionInfo whenever an option command runs or
        /// has its status queried, and used by ShowOptionsCommandHandler.
        /// </summary>
        private IOptionsService optionsService;
        private IModelService modelService;
        private ICodeService codeService;

        /// <summary>
        /// Passes null as the service provider to the base; services are obtained later, in
        /// OnPackageInitialized.
        /// </summary>
        public AspectExplorerToolWindow()
            : base(null)
        {
            base.Caption = "Aspect Browser";
            base.BitmapResourceID = 301;
            base.BitmapIndex = 0;
            control = new AspectExplorerControl();
            // Attaches the toolbar with id 0x1001 from the package command set; the commands
            // registered later use that same command set.
            this.ToolBar = new CommandID(GuidList.guidAspectPackageCmdSet, 0x1001);
            this.ToolBarLocation = 1;
        }


        #region Initialization

        protected override void Initialize()
        {
            base.Initialize();
            // Registering commands needs the package services, so the work is queued with
            // GlobalServiceProvider, which calls OnPackageInitialized with the site.
            GlobalServiceProvider.AddInitializeAction(OnPackageInitialized);
        }

        private void OnPackageInitialized(IServiceProvider site)
        {
            // The three services are fetched first because the command callbacks read
            // optionsService and the last step reads modelService.
            ServiceProviderHelper.GetService(site, out optionsService);
            ServiceProviderHelper.GetService(site, out modelService);
            ServiceProviderHelper.GetService(site, out codeService);

            // Must be obtained before the first AddMenuCommand, which adds each command to this
            // service.
            menuCommandService = (OleMenuCommandService)this.GetService(typeof(IMenuCommandService));

            // Toggle commands invert a boolean and report that same boolean as the check state.
            // For example, if ShowTextMarkers is false, running 515 sets it to true, DoWork saves
            // it, and the next status query checks the item.
            AddMenuCommand(515, delegate(IGeneralOptions options)
            {
                options.ShowTextMarkers = !options.ShowTextMarkers;
            }, delegate(IGeneralOptions options) { return options.ShowTextMarkers; });
            AddMenuCommand(517, delegate(IGeneralOptions options)
            {
                options.ShowDetails = !options.ShowDetails;
            }, delegate(IGeneralOptions options) { return options.ShowDetails; });

            // These four lower-panel grouping commands act as a radio group: each assigns one
            // CodeGrouping value and reports checked only when LowerPanelGrouping equals it.
            // Choosing 1031 therefore leaves 1031 checked and 1032, 1034 and 1033 unchecked.
            AddMenuCommand(1032, delegate(IGeneralOptions options)
            {
                options.LowerPanelGrouping = CodeGrouping.Namespace;
            }, delegate(IGeneralOptions options) { return options.LowerPanelGrouping == CodeGrouping.Namespace; });
            AddMenuCommand(1031, delegate(IGeneralOptions options)
            {
                options.LowerPanelGrouping = CodeGrouping.NamespaceType;
            }, delegate(IGeneralOptions options) { return options.LowerPanelGrouping == CodeGrouping.NamespaceType; });
            AddMenuCommand(1034, delegate(IGeneralOptions options)
            {
                options.LowerPanelGrouping = CodeGrouping.ProjectNamespace;
            }, delegate(IGeneralOptions options)
            {
                return options.LowerPanelGrouping == CodeGrouping.ProjectNamespace;
            });
            AddMenuCommand(1033, delegate(IGeneralOptions options)
            {
                options.LowerPanelGrouping = CodeGrouping.ProjectNamespaceType;
            }, delegate(IGeneralOptions options)
            {
                return options.LowerPanelGrouping == CodeGrouping.ProjectNamespaceType;
            });


            // The sort-order commands follow the same pattern over LowerPanelSortOrder, with three
            // mutually exclusive values.
            AddMenuCommand(1028, delegate(IGeneralOptions options)
            {
                options.LowerPanelSortOrder = CodeSortOrder.Alphabetically;
            }, delegate(IGeneralOptions options)
            {
                return options.LowerPanelSortOrder == CodeSortOrder.Alphabetically;
            }
            );

            AddMenuCommand(1030, delegate(IGeneralOptions options)
            {
                options.LowerPanelSortOrder = CodeSortOrder.ByObjectAccess;
            }, delegate(IGeneralOptions options)
            {
                return options.LowerPanelSortOrder == CodeSortOrder.ByObjectAccess;
            }
            );

            AddMenuCommand(1029, delegate(IGeneralOptions options)
            {
                options.LowerPanelSortOrder = CodeSortOrder.ByObjectType;
            }, delegate(IGeneralOptions options)
            {
                return options.LowerPanelSortOrder == CodeSortOrder.ByObjectType;
            }
            );

            // The same grouping and sort pattern repeats for the upper panel, using
            // UpperPanelGrouping and UpperPanelSortOrder with their own command ids.
            AddMenuCommand(776, delegate(IGeneralOptions options)
            {
                options.UpperPanelGrouping = CodeGrouping.Namespace;
            }, delegate(IGeneralOptions options) { return options.UpperPanelGrouping == CodeGrouping.Namespace; });
            AddMenuCommand(775, delegate(IGeneralOptions options)
            {
                options.UpperPanelGrouping = CodeGrouping.NamespaceType;
            }, delegate(IGeneralOptions options) { return options.UpperPanelGrouping == CodeGrouping.NamespaceType; });
            AddMenuCommand(778, delegate(IGeneralOptions options)
            {
                options.UpperPanelGrouping = CodeGrouping.ProjectNamespace;
            }, delegate(IGeneralOptions options)
            {
                return options.UpperPanelGrouping == CodeGrouping.ProjectNamespace;
            });
            AddMenuCommand(777, delegate(IGeneralOptions options)
            {
                options.UpperPanelGrouping = CodeGrouping.ProjectNamespaceType;
            }, delegate(IGeneralOptions options)
            {
                return options.UpperPanelGrouping == CodeGrouping.ProjectNamespaceType;
            });

            AddMenuCommand(772, delegate(IGeneralOptions options)
            {
                options.UpperPanelSortOrder = CodeSortOrder.Alphabetically;
            }, delegate(IGeneralOptions options)
            {
                return options.UpperPanelSortOrder == CodeSortOrder.Alphabetically;
            }
            );

            AddMenuCommand(774, delegate(IGeneralOptions options)
            {
                options.UpperPanelSortOrder = CodeSortOrder.ByObjectAccess;
            }, delegate(IGeneralOptions options)
            {
                return options.UpperPanelSortOrder == CodeSortOrder.ByObjectAccess;
            }
            );

            AddMenuCommand(773, delegate(IGeneralOptions options)
            {
                options.UpperPanelSortOrder = CodeSortOrder.ByObjectType;
            }, delegate(IGeneralOptions options)
            {
                return options.UpperPanelSortOrder == CodeSortOrder.ByObjectType;
            }
            );


            // Commands registered with a plain EventHandler get no status callback, so their check
            // state is not managed in this class.
            AddMenuCommand(518, ShowOptionsCommandHandler);

            AddMenuCommand(549, RegisterLicenseCommandHandler);

            AddMenuCommand(546, HelpContentCommandHandler);

            // The returned command is stored because its own status callback hides it through this
            // field.
            throwExceptionMenuItem = AddMenuCommand(550, ThrowExceptionCommandHandler, ThrowExceptionStatusHandler);



            AddMenuCommand(545, ShowAboutWindowCommandHandler);

            AddMenuCommand(769, CopyNameCommandHandler);
            AddMenuCommand(768, NavigateCommandHandler);

            // Hands the model's solution to the control, which completes setup once all commands
            // are registered.
            control.Solution = modelService.Solution;
        }

        /// <summary>
        /// Hides the command on each status query and returns null, which makes SetStatus leave
        /// Checked untouched. It depends on throwExceptionMenuItem having been assigned from
        /// AddMenuCommand's return value before the first query.
        /// </summary>
        private bool? ThrowExceptionStatusHandler(IGeneralOptions options)
        {
            throwExceptionMenuItem.Visible = false;
          return null;
        }


        [ExceptionHandler]
        private static void ThrowExceptionCommandHandler(IGeneralOptions options)
        {
            // Just push an exception through the exception handler so that we can test it
            throw new Exception("Oops");
        }


        [ExceptionHandler]
        private void HelpContentCommandHandler(object sender, EventArgs e)
        {
            // UseShellExecute makes the operating system's default handler open the help address
            // rather than treating it as an executable.
            System.Diagnostics.Process.Start(new ProcessStartInfo("http://docs.example/help/2.0")
                                                 {
                                                     UseShellExecute = true
                                                 }

                                            );
        }


        [ExceptionHandler]
        private void RegisterLicenseCommandHandler(object sender, EventArgs e)
        {
            // Delegates license registration to UserSettings.StartUserProgram, passing the
            // /license argument.
            UserSettings.StartUserProgram("/license");
        }


        [ExceptionHandler]
        private void ShowOptionsCommandHandler(object sender, EventArgs e)
        {
            optionsService.ShowGeneralOptionsPage();
        }


        /// <summary>
        /// Registers an execute-only command: it passes null for the status handler and does not
        /// return the command, so the caller keeps no reference to it.
        /// </summary>
        private void AddMenuCommand( uint commandID, EventHandler eventHandler)
        {
            OleMenuCommand menuCommand = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, commandID, eventHandler, null);
            menuCommandService.AddCommand(menuCommand);
        }


        /// <summary>
        /// Wraps both callbacks in a SetOptionInfo so that the command's execute and status events
        /// operate on the current GeneralOptions, and returns the command for callers that need it
        /// later.
        /// </summary>
        private OleMenuCommand AddMenuCommand( uint commandID, ExecuteCommandCallback executeCommandCallback, GetCommandStatusCallback getCommandStatusHandler )
        {
            SetOptionInfo setOptionInfo = new SetOptionInfo(this, executeCommandCallback,
                getCommandStatusHandler);
            OleMenuCommand menuCommand = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, commandID, setOptionInfo.DoWork, setOptionInfo.SetStatus);
            menuCommandService.AddCommand(menuCommand);
            return menuCommand;
        }

        /// <summary>
        /// Binds one command's callbacks to the tool window. It reads optionsService from the
        /// parent at call time rather than capturing it, so it sees the service that
        /// OnPackageInitialized assigned.
        /// </summary>
        private class SetOptionInfo
        {
            private readonly AspectExplorerToolWindow parent;
            private readonly ExecuteCommandCallback executeCommandHandler;
            private readonly GetCommandStatusCallback getCommandStatusCallback;

            public SetOptionInfo(AspectExplorerToolWindow parent, ExecuteCommandCallback executeCommandCallback, GetCommandStatusCallback getCommandStatusCallback)
            {
                this.parent = parent;
                this.executeCommandHandler = executeCommandCallback;
                this.getCommandStatusCallback = getCommandStatusCallback;
            }

            [ExceptionHandler]
            public void DoWork(object sender, EventArgs e)
            {
                // The callback mutates the shared GeneralOptions object and Save then persists it,
                // so each option command writes its change through at once.
                executeCommandHandler(parent.optionsService.GeneralOptions);
                parent.optionsService.GeneralOptions.Save();
            }

            [ExceptionHandler]
            public void SetStatus(object sender, EventArgs e)
            {
                bool? status = getCommandStatusCallback(parent.optionsService.GeneralOptions);
                // A null status means the callback chose not to set the check mark; otherwise the
                // sender, which is the command being queried, takes the returned value.
                if (status != null) ((MenuCommand)sender).Checked = status.Value;
            }
        }


        private delegate void ExecuteCommandCallback(IGeneralOptions options);
        private delegate bool? GetCommandStatusCallback(IGeneralOptions options);


        [ExceptionHandler]
        private void NavigateCommandHandler(object sender, EventArgs e)
        {
            // Does nothing when no declaration is selected in the control.
            if (control.SelectedDeclaration != null)
                codeService.NavigateTo(control.SelectedDeclaration);

        }


        [ExceptionHandler]
        private void CopyNameCommandHandler(object sender, EventArgs e)
        {
            if (control.SelectedDeclaration != null)
            {
                // If there is no language adapter for the declaration, its FullName is copied as
                // is; otherwise the adapter formats it as a class-view name with no options.
                ILanguageAdapter languageAdapter = codeService.GetLanguageAdapter(control.SelectedDeclaration);
                if (languageAdapter == null)
                {
                    Clipboard.SetText(control.SelectedDeclaration.FullName);
                }
                else
                {
                    Clipboard.SetText(
                        languageAdapter.GetClassViewName(control.SelectedDeclaration, Services.Language.ClassViewNameOptions.None));
                }
            }
        }


        [ExceptionHandler]
        private static void ShowAboutWindowCommandHandler(object sender, EventArgs e)
        {
            // ShowDialog blocks until the modal About form is closed.
            Form dlg = new AboutForm();
            dlg.ShowDialog();
        }

        #endregion



        override public IWin32Window Window
        {
            // Visual Studio hosts whatever this property returns, so the control created in the
            // constructor becomes the window's content.
            get { return this.control; }
        }

        public void Close()
        {
            // Frame can be null, for example when the pane has no window frame; in that case an
            // error is traced instead of an exception being thrown.
            IVsWindowFrame frame = (IVsWindowFrame)this.Frame;
            if (frame != null)
            {
                frame.CloseFrame( 65792 );
            }
            else
            {
                Trace.TraceError( "Cannot close the tool window: frame is null." );
            }

        }

    }
}
