/*
 * Hosts a Visual Studio tool window whose toolbar commands read and change the user's general
 * options and act on the declaration selected in the hosted control. The constructor sets up the
 * caption, icon and toolbar, and the control that renders the content. Initialize defers the rest
 * to a callback registered with GlobalServiceProvider, which receives a service provider, resolves
 * the options, model and code services, registers every command and finally hands the model's
 * solution to the control. Option commands share one pattern: an execute callback mutates the
 * options and saves them, and a status callback decides the check mark each time the shell queries
 * the command.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Sdk.User;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.View.ToolWindows;
using PostSharp.VisualStudio.View.Dialogs;

namespace PostSharp.VisualStudio
{
    /// <summary>
    /// The shell identifies this tool window class by this GUID, so changing it makes the shell
    /// treat the window as a different one.
    /// </summary>
    [Guid( "da6ea4cb-a0fb-49f3-803c-16ae710ac197" )]
    public class AspectExplorerToolWindow : ToolWindowPane
    {
        /// <summary>
        /// Created in the constructor and returned by Window, so the same control instance is
        /// displayed for the lifetime of the pane.
        /// </summary>
        private readonly AspectExplorerControl control;

        /// <summary>
        /// Assigned inside OnPackageInitialized before any command is added; both AddMenuCommand
        /// overloads dereference it.
        /// </summary>
        private OleMenuCommandService menuCommandService;
        private OleMenuCommand diagnosticModeMenuItem;
        private OleMenuCommand reportBugMenuItem;
        private OleMenuCommand throwExceptionMenuItem;

        /// <summary>
        /// These three services are resolved from the site given to OnPackageInitialized and are
        /// null before that callback has run.
        /// </summary>
        private IOptionsService optionsService;
        private IModelService modelService;
        private ICodeService codeService;
        
        /// <summary>
        /// No service provider is passed to the base pane here; services are obtained later through
        /// the initialization callback.
        /// </summary>
        public AspectExplorerToolWindow() : base( null )
        {
            Caption = "Aspect Browser";
            // The icon is taken from a bitmap strip resource, and index 0 selects its first image.
            BitmapResourceID = 301;
            BitmapIndex = 0;
            
            control = new AspectExplorerControl();
            // The toolbar is the command-table entry 4097 in the package command set, docked at
            // the top of the window by the next line.
            ToolBar = new CommandID( GuidList.guidAspectPackageCmdSet, 4097 );
            ToolBarLocation = (int)VSTWT_LOCATION.VSTWT_TOP;
        }

        protected override void Initialize()
        {
            base.Initialize();

            // Command registration waits for this callback rather than running here, because it
            // needs the site and services passed to OnPackageInitialized.
            GlobalServiceProvider.AddInitializeAction( OnPackageInitialized );
        }

        /// <summary>
        /// Order matters: services first, then the menu command service, then all commands, then
        /// the solution, since the command callbacks and the last step use the services fetched at
        /// the start.
        /// </summary>
        private void OnPackageInitialized( IServiceProvider site )
        {       
            // Set services.
            ServiceProviderHelper.GetService( site, out optionsService );
            // Each call fills the matching field through its out parameter, keyed by the field's
            // interface type.
            ServiceProviderHelper.GetService( site, out modelService );
            ServiceProviderHelper.GetService( site, out codeService );

            // Setup menu commands

            menuCommandService = (OleMenuCommandService) GetService( typeof (IMenuCommandService) );

            // Commands

            AddMenuCommand( 515,
                                       delegate( IGeneralOptions options )
                                       {
                                           // Plain toggle: if ShowTextMarkers is true, clicking
                                           // sets it to false, DoWork saves it, and the next
                                           // status query returns false so the item shows
                                           // unchecked.
                                           options.ShowTextMarkers = !options.ShowTextMarkers;
                                       },
                                       delegate( IGeneralOptions options )
                                       {
                                           return options.ShowTextMarkers;
                                       } );


            // Same toggle pattern as the previous command, applied to ShowDetails.
            AddMenuCommand( 517,
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       options.ShowDetails = !options.ShowDetails;
                                                   },
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       return options.ShowDetails;
                                                   }
                );

            // group menu commands

            AddMenuCommand( 1032,
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       // The next four commands form a choice group for the
                                                       // lower panel: each assigns one CodeGrouping value
                                                       // and reports checked only when the stored value
                                                       // equals it, so at most one of the four shows a
                                                       // check mark.
                                                       options.LowerPanelGrouping = CodeGrouping.Namespace;
                                                   },
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       return options.LowerPanelGrouping == CodeGrouping.Namespace;
                                                   }
                 );
             
            
            // Selecting NamespaceType here unchecks the Namespace command on the next status
            // query, since that command's comparison now fails.
            AddMenuCommand( 1031,
                                  delegate( IGeneralOptions options )
                                  {
                                      options.LowerPanelGrouping = CodeGrouping.NamespaceType;
                                  },
                                  delegate( IGeneralOptions options )
                                  {
                                      return options.LowerPanelGrouping == CodeGrouping.NamespaceType;
                                  }
            );
            

            AddMenuCommand( 1034,
                                      delegate( IGeneralOptions options )
                                      {
                                          options.LowerPanelGrouping = CodeGrouping.ProjectNamespace;
                                      },
                                      delegate( IGeneralOptions options )
                                      {
                                          return options.LowerPanelGrouping == CodeGrouping.ProjectNamespace;
                                      }
                );

            AddMenuCommand( 1033,
                                      delegate( IGeneralOptions options )
                                      {
                                          options.LowerPanelGrouping = CodeGrouping.ProjectNamespaceType;
                                      },
                                      delegate( IGeneralOptions options )
                                      {
                                          return options.LowerPanelGrouping == CodeGrouping.ProjectNamespaceType;
                                      }
                );

            // sort menu commands

            AddMenuCommand( 1028,
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       // The three sort commands for the lower panel follow
                                                       // the same choice-group pattern over CodeSortOrder
                                                       // values.
                                                       options.LowerPanelSortOrder = CodeSortOrder.Alphabetically;
                                                   },
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       return options.LowerPanelSortOrder ==
                                                              CodeSortOrder.Alphabetically;
                                                   }
                );

            AddMenuCommand( 1030,
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       options.LowerPanelSortOrder = CodeSortOrder.ByObjectAccess;
                                                   },
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       return options.LowerPanelSortOrder ==
                                                              CodeSortOrder.ByObjectAccess;
                                                   }
                               );

            AddMenuCommand( 1029,
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       options.LowerPanelSortOrder = CodeSortOrder.ByObjectType;
                                                   },
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       return options.LowerPanelSortOrder == CodeSortOrder.ByObjectType;
                                                   }
            );


            // top panel
            AddMenuCommand( 776,
                                      delegate( IGeneralOptions options )
                                      {
                                          // The upper panel has its own grouping and sort
                                          // settings, so these commands mirror the lower-panel
                                          // ones but write UpperPanelGrouping and
                                          // UpperPanelSortOrder instead.
                                          options.UpperPanelGrouping = CodeGrouping.Namespace;
                                      },
                                      delegate( IGeneralOptions options )
                                      {
                                          return options.UpperPanelGrouping == CodeGrouping.Namespace;
                                      }
                );

            AddMenuCommand( 775,
                                              delegate( IGeneralOptions options )
                                              {
                                                  options.UpperPanelGrouping = CodeGrouping.NamespaceType;
                                              },
                                              delegate( IGeneralOptions options )
                                              {
                                                  return options.UpperPanelGrouping == CodeGrouping.NamespaceType;
                                              }
            
                );

            AddMenuCommand( 778,
                                              delegate( IGeneralOptions options )
                                              {
                                                  options.UpperPanelGrouping = CodeGrouping.ProjectNamespace;
                                              },
                                              delegate( IGeneralOptions options )
                                              {
                                                  return options.UpperPanelGrouping == CodeGrouping.ProjectNamespace;
                                              }
                
                );

            AddMenuCommand( 777,
                                              delegate( IGeneralOptions options )
                                              {
                                                  options.UpperPanelGrouping = CodeGrouping.ProjectNamespaceType;
                                              },
                                              delegate( IGeneralOptions options )
                                              {
                                                  return options.UpperPanelGrouping == CodeGrouping.ProjectNamespaceType;
                                              }
             
                );

            // sort menu commands

            AddMenuCommand( 772,
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       // Upper-panel sort choice group: each command writes
                                                       // one CodeSortOrder and is checked only while
                                                       // UpperPanelSortOrder still holds that value.
                                                       options.UpperPanelSortOrder = CodeSortOrder.Alphabetically;
                                                   },
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       return options.UpperPanelSortOrder ==
                                                              CodeSortOrder.Alphabetically;
                                                   }
                );

            AddMenuCommand( 774,
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       options.UpperPanelSortOrder = CodeSortOrder.ByObjectAccess;
                                                   },
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       return options.UpperPanelSortOrder ==
                                                              CodeSortOrder.ByObjectAccess;
                                                   }
                               );

            AddMenuCommand( 773,
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       options.UpperPanelSortOrder = CodeSortOrder.ByObjectType;
                                                   },
                                                   delegate( IGeneralOptions options )
                                                   {
                                                       return options.UpperPanelSortOrder == CodeSortOrder.ByObjectType;
                                                   }
            );




            // Show options command
            AddMenuCommand( 518, ShowOptionsCommandHandler );

            // Show register command

            AddMenuCommand( 549, RegisterLicenseCommandHandler );
            
            // Help content command
            AddMenuCommand( 546, HelpContentCommandHandler );

            // Throw exception command
            throwExceptionMenuItem = AddMenuCommand( 550,
                ThrowExceptionCommandHandler,  ThrowExceptionStatusHandler );

            // AboutWindow command
            AddMenuCommand( 545, ShowAboutWindowCommandHandler );

            // Copy command
            AddMenuCommand( 769, CopyNameCommandHandler );

            // Go to definition menu commands
            AddMenuCommand( 768, NavigateCommandHandler );

            // Set the solution
            control.Solution = modelService.Solution;
        }

        /// <summary>
        /// Status callback for the exception command: it hides the item on every query, and
        /// returning null leaves Checked untouched in SetStatus.
        /// </summary>
        private bool? ThrowExceptionStatusHandler(IGeneralOptions options)
        {
            this.throwExceptionMenuItem.Visible = false;

            return null;
        }

        /// <summary>
        /// Invoking this handler always ends in an exception; it takes the options only to match
        /// ExecuteCommandCallback.
        /// </summary>
        [ExceptionHandler]
        private static void ThrowExceptionCommandHandler( IGeneralOptions options )
        {
            throw new Exception( "Oops" );
        }

        [ExceptionHandler]
        private void HelpContentCommandHandler( object sender, EventArgs e )
        {
            // UseShellExecute is set so the address is handed to the shell's default handler
            // instead of being started as an executable file.
            Process.Start( new ProcessStartInfo( "http://doc.example/postsharp/2.0" )
                                     {
                                         UseShellExecute = true
                                     } );
        }

        [ExceptionHandler]
        private void RegisterLicenseCommandHandler( object sender, EventArgs e )
        {
            // Passes the "/license" argument to the program started by UserSettings.
            UserSettings.StartUserProgram( "/license" );
        }

        
        [ExceptionHandler]
        private void ShowOptionsCommandHandler( object sender, EventArgs e )
        {
            optionsService.ShowGeneralOptionsPage();
        }

        /// <summary>
        /// Utility method to add a menu item for a menu command defined in the VSCT file.
        /// </summary>
        /// <param name="commandID">The command ID defined in the VSCT file.</param>
        /// <param name="eventHandler">The event handler for the menu command.</param>
        private void AddMenuCommand(uint commandID, EventHandler eventHandler)
        {
            // This overload registers a plain command with no status callback, so its visibility
            // and check state are never updated by this class.
            OleMenuCommand menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet, commandID, eventHandler, null );

            menuCommandService.AddCommand( menuCommand );
        }

        /// <summary>
        /// Returning null means "no opinion on the check mark"; true or false sets Checked
        /// accordingly in SetOptionInfo.SetStatus.
        /// </summary>
        private delegate bool? GetCommandStatusCallback( IGeneralOptions options );
        private delegate void ExecuteCommandCallback( IGeneralOptions options );

        /// <summary>
        /// Wraps the two callbacks in a SetOptionInfo so the shell's sender/EventArgs events are
        /// adapted to callbacks that receive the general options, and returns the command so a
        /// caller can keep it.
        /// </summary>
        private OleMenuCommand AddMenuCommand( uint commandID, ExecuteCommandCallback executeCommandCallback, GetCommandStatusCallback getCommandStatusHandler)
        {
            // A separate SetOptionInfo per command keeps each command's pair of callbacks bound to
            // its own handlers.
            SetOptionInfo info = new SetOptionInfo(this, executeCommandCallback, getCommandStatusHandler);

            OleMenuCommand menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet, commandID,
                info.DoWork, info.SetStatus );

            menuCommandService.AddCommand( menuCommand );
            return menuCommand;
        }

        /// <summary>
        /// Adapter holding one command's callbacks and a reference back to the window, used only to
        /// reach its options service at event time.
        /// </summary>
        private class SetOptionInfo
        {
            /// <summary>
            /// The parent reference lets the handlers read optionsService when the command fires,
            /// after OnPackageInitialized has filled it.
            /// </summary>
            private readonly AspectExplorerToolWindow parent;
            private readonly ExecuteCommandCallback executeCommandHandler;
            private readonly GetCommandStatusCallback getCommandStatusCallback;

            public SetOptionInfo( AspectExplorerToolWindow parent, ExecuteCommandCallback executeCommandCallback, GetCommandStatusCallback getCommandStatusCallback )
            {
                this.parent = parent;
                this.executeCommandHandler = executeCommandCallback;
                this.getCommandStatusCallback = getCommandStatusCallback;
            }



            /// <summary>
            /// Applies the change and then saves; without Save the options change would not be
            /// persisted.
            /// </summary>
            [ExceptionHandler]
            public void DoWork( object sender, EventArgs e )
            {
                // GeneralOptions is read at click time through the parent, not captured when the
                // command was registered.
                executeCommandHandler( parent.optionsService.GeneralOptions );
                parent.optionsService.GeneralOptions.Save();
            }

            [ExceptionHandler]
             public void SetStatus( object sender, EventArgs e )
            {
                // The sender is cast to OleMenuCommand, so this handler assumes it is always
                // raised by the command it was registered with.
                var cmd = (OleMenuCommand) sender;

                bool? status;


                // Example: for the lower-panel Namespace command while LowerPanelGrouping is
                // ProjectNamespace, the callback returns false and the item is shown unchecked.
                status = getCommandStatusCallback( parent.optionsService.GeneralOptions );


                // A null status skips the assignment, so the previous Checked value stays; the
                // exception command relies on this.
                if ( status != null )
                {
                    cmd.Checked = status.GetValueOrDefault();
                }

            }
        }

        [ExceptionHandler]
        private void NavigateCommandHandler( object sender, EventArgs e )
        {
            // Navigation does nothing when the control has no selected declaration.
            if (this.control.SelectedDeclaration != null)
            {
                codeService.NavigateTo( control.SelectedDeclaration );
            }
        }
        
        /// <summary>
        /// Copies the selected declaration's name, preferring a language-specific form when the
        /// code service provides an adapter for it.
        /// </summary>
        [ExceptionHandler]
        private void CopyNameCommandHandler( object sender, EventArgs e )
        {
            if ( control.SelectedDeclaration != null )
            {
                ILanguageAdapter language = codeService.GetLanguageAdapter( control.SelectedDeclaration );
                // Without an adapter for the declaration, the copied text falls back to its
                // FullName.
                if (language == null)
                {
                    Clipboard.SetText( control.SelectedDeclaration.FullName );
                }
                else
                {
                    // ClassViewNameOptions.None requests the class-view name with no extra
                    // formatting options.
                    Clipboard.SetText( language.GetClassViewName( control.SelectedDeclaration, Services.Language.ClassViewNameOptions.None ) );
                }
            }
        }

        [ExceptionHandler]
        private static void ShowAboutWindowCommandHandler( object sender, EventArgs e )
        {
            // ShowDialog runs the about form modally, blocking until it is closed.
            Form form = new AboutForm();
            form.ShowDialog();
        }

        /// <summary>
        /// The shell hosts whatever this property returns, so the pane shows the control created in
        /// the constructor.
        /// </summary>
        public override IWin32Window Window
        {
            get
            {
                return control;
            }
        }

        /// <summary>
        /// Closes the window frame hosting this pane, if there is one.
        /// </summary>
        public void Close()
        {
            // Frame is null until the shell has created the window, which the null check below
            // handles; a Frame of another type would make this cast throw.
            var windowFrame = (IVsWindowFrame) Frame;

            if (windowFrame != null)
            {
                // SaveIfDirty asks the frame to save pending changes before closing instead of
                // discarding them.
                windowFrame.CloseFrame( (uint) __FRAMECLOSE.FRAMECLOSE_SaveIfDirty );
            }            
        }
    }
}
