/*
 * Builds quick-action contexts for a Visual Studio extension from a solution, from a project
 * hierarchy, or from the code element under the editor caret. The caret path starts at
 * CreateForCurrentCaretPosition. It finds the active document through the DTE automation object
 * and the document table, then hands that document's text view and buffer to Create(view, buffer,
 * handler). That method maps the caret line and column to a code element and requires the element
 * to have a multicast target. It locates the element's text range through the language adapter and
 * returns a context only when the caret lies inside that range on the same line. Each failed check
 * is traced and yields null instead of a context.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.Utils.Threading;
using PostSharp.VisualStudio.View;
using EnvdteTextSelection = EnvDTE.TextSelection;
using DteDocument = EnvDTE.Document;
using DteFileCodeModel = EnvDTE.FileCodeModel;
using DteCodeElement = EnvDTE.CodeElement;
using DteCodeElements = EnvDTE.CodeElements;
using DteSolution = EnvDTE.Solution;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Shell;
using DTE = EnvDTE.DTE;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Export]
    [Export(typeof(IQuickActionContextFactory))]
    internal class DteQuickActionContextFactory : IQuickActionContextFactory
    {
        [Reference]
        private readonly IDocumentTable documentTable;
        [Reference]
        private readonly IQuickActionContextProjectTable projectTable;
        [Reference]
        private readonly DTE dte;

        [ImportingConstructor]
        public DteQuickActionContextFactory( IDocumentTable documentTable,
                                             IQuickActionContextProjectTable projectTable)
        {
            this.documentTable = documentTable;
            this.projectTable = projectTable;
            // The DTE comes from the global service provider rather than from the constructor
            // imports; the as-cast leaves it null when the service is missing, which
            // CreateForCurrentCaretPosition checks before use.
            dte = ServiceProvider.GlobalProvider.GetService( typeof(EnvDTE._DTE) ) as DTE;
        }

        /// <summary>
        /// Needs no lookup, so it always produces a context for the given solution.
        /// </summary>
        public QuickActionContext Create( [Required] DteSolution solution )
        {
            return new DteQuickActionContext( solution );
        }

        public QuickActionContext Create( [Required] IVsHierarchy hierarchy )
        {
            ProjectInfo projectInfo;

            // Returns null when no project info can be resolved for the hierarchy, so callers must
            // handle a missing context.
            if ( !QuickActionContextFactoryHelpers.TryGetProjectInfo( hierarchy, projectTable , out projectInfo ) )
                return null;

            return new DteQuickActionContext( projectInfo );
        }

        public DteQuickActionContext CreateForCurrentCaretPosition()
        {
            // Timing covers the whole method, and the finally block logs the elapsed time on every
            // exit path, including early null returns and the caught exception.
            var sw = Stopwatch.StartNew();
            try
            {
                if ( dte == null )
                {
                    TraceUtility.TraceInformation("Missing dte reference");
                    return null;
                }

                var activeDocumentFullName = dte.GetActiveDocumentFullName();
                if ( string.IsNullOrEmpty( activeDocumentFullName ) )
                {
                    TraceUtility.TraceInformation("Cannot retrieve activeDocumentFullName");
                    return null;
                }

                if ( documentTable == null )
                {
                    TraceUtility.TraceInformation("Cannot retrieve DocumentInfo for {0}", activeDocumentFullName);
                    return null;
                }

                var currentDocument = documentTable.GetDocumentInfo( activeDocumentFullName );

                if ( currentDocument == null )
                {
                    TraceUtility.TraceInformation("Cannot retrieve DocumentInfo for {0}", activeDocumentFullName);
                    return null;
                }

                // Passes an empty handler, so nothing extra runs if the mapping service invokes it
                // after resolving document info.
                return Create( currentDocument.WpfTextView.Value, currentDocument.TextBuffer.Value, (sender, args) => { } );
            }
            catch ( TransientCodeModelException ex )
            {
                // Only TransientCodeModelException is swallowed here; any other exception still
                // propagates after the finally block logs the timing.
                TraceUtility.TraceError(ex.ToString());
                return null;
            }
            finally
            {
                sw.Stop();
                TraceUtility.TraceInformation("CreateForCurrentCaretPosition: {0}", sw.Elapsed);
            }
        }

        public DteQuickActionContext Create( ITextView view, ITextBuffer buffer, EventHandler onDocumentInfoResolvedHandler )
        {
            if ( view == null )
            {
                TraceUtility.TraceInformation("Unknown ITextView");
                return null;
            }

            if ( view.Caret == null ) 
            {
                TraceUtility.TraceInformation("Cannot retrieve view.Caret");
                return null;
            }

            SnapshotPoint caretPosition = view.Caret.Position.BufferPosition;
            ITextSnapshotLine containingLine = caretPosition.GetContainingLine();
            if ( containingLine == null )
            {
                TraceUtility.TraceInformation("Cannot retrieve containingLine");
                return null;
            }

            // Zero-based offset of the caret within its line; a caret at buffer position 120 on a
            // line starting at 100 gives column 20.
            int column = caretPosition.Position - containingLine.Start;
            DteCodeElement currentCodeElement;
            DocumentInfo documentInfo;

            // The line is passed one-based, matching the one-based currentLine compared with
            // range.Line below, while the column stays zero-based.
            if ( !PositionToCodeElementMappingService.GetCodeElementAtPosition( 
                buffer,
                containingLine.LineNumber + 1,
                column,
                null,
                onDocumentInfoResolvedHandler,
                out currentCodeElement,
                out documentInfo ) )
            {
                TraceUtility.TraceInformation("Cannot retrieve CodeElement at curretn caret position");
                return null;
            }

            if ( currentCodeElement == null )
            {
                TraceUtility.TraceInformation("No currentCodeElement");
                return null;
            }

            // Elements that map to no multicast target are rejected, because the quick action
            // applies only to targets PostSharp can multicast to.
            if ( currentCodeElement.ToMulticastTarget() == MulticastTargets.None )
            {
                TraceUtility.TraceInformation("CodeElement not of a supported type");
                return null;
            }

            ILanguageAdapter languageAdapter;
            DteFileCodeModel fileCodeModel;
            
            if ( !documentInfo.TryGetActiveFileCodeModel( out fileCodeModel, out languageAdapter ) )
            {
                TraceUtility.TraceInformation("Cannot retrieve FileCodeModel and ILanguageAdapter");
                return null;
            }

            TextBufferRange range = languageAdapter.CodeLocator.GetCodeLocation( currentCodeElement );
            if ( range == null )
            {
                TraceUtility.TraceInformation("Cannot get text range for code element");
                return null;
            }

            var currentLine = containingLine.LineNumber + 1;
            // The caret must be on the range's own line, and StartColumn is shifted by one to
            // compare against the zero-based column while EndColumn is inclusive. With StartColumn
            // 5 and EndColumn 12, columns 4 through 12 are accepted, and columns 3 and 13 are
            // rejected.
            if ( currentLine != range.Line || 
                column < (range.StartColumn - 1) ||
                column > range.EndColumn )
            {
                TraceUtility.TraceInformation("Caret not inside code element name");
                return null;
            }

            // These checks apply to the view held by the resolved document info, not to the view
            // argument, so a document without a loaded view or snapshot yields no context.
            if ( documentInfo.WpfTextView == null )
            {
                TraceUtility.TraceInformation("No currentDocument.WpfTextView");
                return null;
            }

            if ( documentInfo.WpfTextView.Value.TextSnapshot == null )
            {
                TraceUtility.TraceInformation("Cannot retrieve TextSnapshot from WpfTextView");
                return null;
            }

            var projectInfo = documentInfo.ProjectInfo;
            if ( projectInfo == null )
            {
                TraceUtility.TraceInformation("Cannot retrieve currentDocument.ProjectInfo");
                return null;
            }

            // The context carries the project, the file code model, the element and its located
            // range, which together identify the element the quick action targets.
            return new DteQuickActionContext(projectInfo, fileCodeModel, currentCodeElement, range);
        }

    }
}
