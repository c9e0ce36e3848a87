/*
 * Builds quick-action contexts from a solution, from a project hierarchy, or from the code element
 * under the editor caret, using the EnvDTE object model. The solution and hierarchy overloads wrap
 * their input directly, and the hierarchy one returns null when no project info is found. The
 * caret path goes from the active document's full name through the document table to that
 * document's view and buffer. It then maps the caret to a code element and requires the caret to
 * sit on that element's name. Each check that fails on this path is traced and yields null.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using PostSharp.Extensibility;
using PostSharp.Settings;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.View;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using DTE = EnvDTE.DTE;
using FileCodeModel = EnvDTE.FileCodeModel;
using CodeElement = EnvDTE.CodeElement;
using Solution = EnvDTE.Solution;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Factory of <see cref="QuickActionContext"/> that use the <see cref="EnvDTE"/> object model.
    /// </summary>
    [Export(typeof(IQuickActionContextFactory))]
    [Export]
    class DteQuickActionContextFactory : IQuickActionContextFactory
    {
        [Reference]
        private readonly IDocumentTable documentTable;
        [Reference]
        private readonly IQuickActionContextProjectTable projectTable;
        [Reference]
        private readonly DTE dte;

        [ImportingConstructor]
        public DteQuickActionContextFactory(IDocumentTable documentTable, IQuickActionContextProjectTable projectTable)
        {
            this.documentTable = documentTable;
            this.projectTable = projectTable;
            // Taken from the global service provider and may be null, in which case
            // CreateForCurrentCaretPosition always returns null.
            this.dte = ServiceProvider.GlobalProvider.GetService(typeof(EnvDTE._DTE)) as DTE;
        }

        public QuickActionContext Create([Required]Solution solution)
        {
            return new DteQuickActionContext(solution);
        }

        public QuickActionContext Create([Required]IVsHierarchy hierarchy)
        {
            ProjectInfo projectInfo;
            // When the hierarchy has no known project info, null is returned, so callers must
            // handle a missing context.
            if (!QuickActionContextFactoryHelpers.TryGetProjectInfo(hierarchy, projectTable, out projectInfo))
            {
                return null;
            }

            return new DteQuickActionContext(projectInfo);
        }

        /// <summary>
        /// Create a <see cref="DteQuickActionContext"/> instance based on the "current" caret position.
        /// </summary>
        public DteQuickActionContext CreateForCurrentCaretPosition()
        {
            // Started before the try so that the finally block logs elapsed time on every exit,
            // including early returns and the caught exception.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                if (dte == null)
                {
                    TraceUtility.TraceInformation("Missing dte reference");
                    return null;
                }

                var activeDocumentFullName = dte.GetActiveDocumentFullName();
                if (string.IsNullOrEmpty(activeDocumentFullName))
                {
                    TraceUtility.TraceInformation("Cannot retrieve activeDocumentFullName");
                    return null;
                }

                if (this.documentTable == null)
                {
                    TraceUtility.TraceInformation("Cannot retrieve DocumentInfo for {0}", activeDocumentFullName);
                    return null;
                }

                // A null result means the active document is not tracked by the table.
                DocumentInfo sourceDocumentInfo = this.documentTable.GetDocumentInfo(activeDocumentFullName);
                if (sourceDocumentInfo == null)
                {
                    TraceUtility.TraceInformation("Cannot retrieve DocumentInfo for {0}", activeDocumentFullName);
                    return null;
                }

                // Reuses the view and buffer stored on the document's info, and passes a no-op
                // handler because this path does not react when document info is resolved.
                return Create(sourceDocumentInfo.WpfTextView.Value, sourceDocumentInfo.TextBuffer.Value,
                    (sender, args) => { });
            }
            catch (TransientCodeModelException exception)
            {
                TraceUtility.TraceError(exception.ToString());
                return null;
            }
            finally
            {
                sw.Stop();
                TraceUtility.TraceInformation("CreateForCurrentCaretPosition: {0}", sw.Elapsed);
            }
        }

        public DteQuickActionContext Create(ITextView view, ITextBuffer buffer, EventHandler onDocumentInfoResolvedHandler)
        {
            if (view == null)
            {
                TraceUtility.TraceInformation("Unknown ITextView");
                return null;
            }

            if (view.Caret == null)
            {
                TraceUtility.TraceInformation("Cannot retrieve view.Caret");
                return null;
            }

            SnapshotPoint caretPosition = view.Caret.Position.BufferPosition;

            ITextSnapshotLine containingLine = caretPosition.GetContainingLine();
            if (containingLine == null)
            {
                TraceUtility.TraceInformation("Cannot retrieve containingLine");
                return null;
            }

            // Zero-based column within the line: a line starting at offset 100 with the caret at
            // offset 104 gives position 4.
            int position = caretPosition.Position - containingLine.Start;

            CodeElement currentCodeElement;
            DocumentInfo currentDocument;
            // The mapping service is given a one-based line number, hence the +1, together with
            // the zero-based column computed above.
            if (!PositionToCodeElementMappingService.GetCodeElementAtPosition(buffer,
                containingLine.LineNumber + 1, position, null,
                onDocumentInfoResolvedHandler,
                out currentCodeElement, out currentDocument))
            {
                TraceUtility.TraceInformation("Cannot retrieve CodeElement at curretn caret position");
                return null;
            }

            if (currentCodeElement == null)
            {
                TraceUtility.TraceInformation("No currentCodeElement");
                return null;
            }

            // Elements whose multicast target is Default are treated as unsupported for quick
            // actions.
            if (currentCodeElement.ToMulticastTarget() == MulticastTargets.Default)
            {
                TraceUtility.TraceInformation("CodeElement not of a supported type");
                return null;
            }

            ILanguageAdapter languageAdapter;
            FileCodeModel activeFileCodeModel;
            if (!currentDocument.TryGetActiveFileCodeModel(out activeFileCodeModel, out languageAdapter))
            {
                TraceUtility.TraceInformation("Cannot retrieve FileCodeModel and ILanguageAdapter");
                return null;
            }

            // The language adapter's locator gives the element's text range, which is used below
            // to test whether the caret is on the name.
            TextBufferRange codeLocation = languageAdapter.CodeLocator.GetCodeLocation(currentCodeElement);
            if (codeLocation == null)
            {
                TraceUtility.TraceInformation("Cannot get text range for code element");
                return null;
            }

            // Check that the caret position is within the name of the CodeElement
            if (containingLine.LineNumber + 1 != codeLocation.Line ||
                position < codeLocation.StartColumn - 1 || position > codeLocation.EndColumn)
            {
                // The line is compared one-based, StartColumn is shifted to zero-based, and
                // EndColumn is compared as is. For a name with StartColumn 5 and EndColumn 9,
                // caret positions 4 through 9 are accepted.
                TraceUtility.TraceInformation("Caret not inside code element name");
                return null;
            }

            if (currentDocument.WpfTextView == null)
            {
                TraceUtility.TraceInformation("No currentDocument.WpfTextView");
                return null;
            }

            // A view without a snapshot cannot back a usable context, so it is rejected here.
            if (currentDocument.WpfTextView.Value.TextSnapshot == null)
            {
                TraceUtility.TraceInformation("Cannot retrieve TextSnapshot from WpfTextView");
                return null;
            }

            var projectInfo = currentDocument.ProjectInfo;
            if (projectInfo == null)
            {
                TraceUtility.TraceInformation("Cannot retrieve currentDocument.ProjectInfo");
                return null;
            }

            // The context combines project info, the file code model, the element under the caret
            // and the element's location.
            return new DteQuickActionContext(projectInfo, activeFileCodeModel, currentCodeElement, codeLocation);
        }
    }
}
