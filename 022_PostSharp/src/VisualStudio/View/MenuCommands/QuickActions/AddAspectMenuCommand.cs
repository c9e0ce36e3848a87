/*
 * Adds an aspect at the caret of the active code editor through a context-menu command. Both the
 * status query and the invocation resolve the active WPF text view and its Roslyn document context
 * through GetActiveRoslynDocumentContext. Either handler stops early when the imported services
 * are not yet initialized or when the view or context is null. The status query shows the command
 * only when the add-aspect service reports it can add one at the caret. Invocation hands the edit
 * to that service.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.Aspects;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.View.MenuCommands;

namespace PostSharp.VisualStudio.View.MenuCommands.QuickActions
{
    [ThreadAffine]
    public sealed class AddAspectMenuCommand : DynamicMenuCommandBase
    {
        private readonly ImportedServices services;

        /// <summary>
        /// Re-resolves the view and context itself rather than reusing the status query's result,
        /// so it acts on the editor state at the moment of the click, and passes the
        /// application-closing token to the asynchronous edit.
        /// </summary>
        protected override async void OnInvoked(object sender, EventArgs e)
        {
            // Until the imported services finish asynchronous initialization, a click does
            // nothing.
            if ( !this.services.IsInitialized )
            {
                return;
            }

            (IWpfTextView activeView, RoslynDocumentInfo projectContext) = this.GetActiveRoslynDocumentContext();

            if ( activeView == null || projectContext == null )
            {
                return;
            }

            await this.services.AddAspectService.AddAspectToCaretPositionAsync(
                activeView,
                projectContext,
                ApplicationClosingCancellation.Token);
        }

        protected override void OnBeforeStatusQueried(
            [CanBeNull] object sender,
            [NotNull] EventArgs e)
        {
            // While the services are uninitialized the command is hidden, not just disabled, so
            // the menu omits it.
            if ( !this.services.IsInitialized )
            {
                this.Visible = false;
                return;
            }

            IWpfTextView activeView;
            RoslynDocumentInfo projectContext;
            (activeView, projectContext) = this.GetActiveRoslynDocumentContext();

            if ( activeView == null || projectContext == null )
            {
                this.Visible = false;
                return;
            }

            this.Visible = this.services.AddAspectService.CanAddAspectToCaretPosition( activeView, projectContext );
        }

        /// <summary>
        /// Returns false when the text manager returns any result other than S_OK for the active
        /// code window, or when the adapter yields no WPF view for the native IVsTextView.
        /// </summary>
        private bool TryGetActiveTextView( out IWpfTextView activeView )
        {
            // Get the IWpfTextView interface from the active Visual Studio view we are in.
            var foregroundDocument = this.services.VsTextManager.GetActiveView(
                (int) _VIEWFRAMETYPE.vftCodeWindow,
                null,
                out IVsTextView vsTextView);

            if ( foregroundDocument != VSConstants.S_OK )
            {
                activeView = null;
                return false;
            }

            activeView = this.services.VsEditorAdaptersFactoryService.GetWpfTextView( vsTextView );
            return activeView != null;
        }

        /// <summary>
        /// Returns (null, null) when there is no workspace solution or no active view; otherwise it
        /// pairs the view with a context that may itself be null, which both callers check.
        /// </summary>
        private (IWpfTextView, RoslynDocumentInfo) GetActiveRoslynDocumentContext()
        {
            var solution = this.services.PostSharpWorkspace.Solution;

            if ( solution == null ||
                 !this.TryGetActiveTextView( out var activeWpfTextView ) )
            {
                return (null, null);
            }

            // Takes the open document for the snapshot in its current context including unsaved
            // changes, so the caret maps onto the buffer's present text.
            var documentInCurrentContext = activeWpfTextView.TextSnapshot.GetOpenDocumentInCurrentContextWithChanges();
            var projectContext = solution.GetRoslynDocumentContext( documentInCurrentContext );
            return (activeWpfTextView, projectContext);
        }

        /// <summary>
        /// The [Reference] properties are the services both handlers use, and each handler checks
        /// IsInitialized before touching them.
        /// </summary>
        private class ImportedServices : AsyncInitializedObject
        {
            [Reference] public IPostSharpWorkspace PostSharpWorkspace { get; private set; }

            [Reference] public IAddAspectService AddAspectService { get; private set; }

            [Reference] public IVsTextManager VsTextManager { get; private set; }

            [Reference] public IVsEditorAdaptersFactoryService VsEditorAdaptersFactoryService { get; private set; }
        }
    }
}
