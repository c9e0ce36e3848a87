/*
 * Wraps an editor window opened on a source file, gathering the shell frame, text view, text
 * buffer, project hierarchy and automation Window it needs. CreateDocumentInfo is the only way to
 * build one. It checks the frame's properties step by step and returns null as soon as the editor,
 * code window, view, buffer, Window or code model is unsupported or unavailable, so callers must
 * test for null. Editor-layer views and buffers come lazily from the adapters factory service that
 * the constructor resolves. The code-model helpers find the document's FileCodeModel, falling back
 * to a search of the project, and pick a language adapter for it.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package.Utilities;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using PostSharp.Settings;
using IServiceProvider = System.IServiceProvider;

namespace PostSharp.VisualStudio.Model.Code
{
    public class DocumentInfo
    {
        /// <summary>
        /// Cached editor-layer objects, filled on first access to TextBuffer and WpfTextView.
        /// </summary>
        private ITextBuffer _textBuffer;
        private IWpfTextView _wpfTextView;
        private IVsEditorAdaptersFactoryService _editorAdaptersFactoryService;
        private ILanguageAdapterFactory languageAdapterFactory;

        public IVsWindowFrame Frame { get; private set; }
        public Window Window { get; private set; }

        public IWpfTextView WpfTextView
        {
            get 
            {
                // A null result is not cached, so the next access asks the adapters factory again;
                // TextBuffer behaves the same way.
                if (_wpfTextView == null)
                    _wpfTextView = _editorAdaptersFactoryService.GetWpfTextView(VsTextView);

                return _wpfTextView;
            }
        }
        public ITextBuffer TextBuffer
        {
            get 
            {
                if (_textBuffer == null)
                    _textBuffer = _editorAdaptersFactoryService.GetDocumentBuffer(VsTextBuffer);

                return _textBuffer;
            }
        }
        /// <summary>
        /// Settable from outside, but TextBuffer keeps the buffer it first converted.
        /// </summary>
        public IVsTextLines VsTextBuffer { get; set; }
        public IVsTextView VsTextView { get; private set; }
        public IVsHierarchy VsHierarchy { get; private set; }
        public string FileName { get; private set; }
        public uint Cookie { get; private set; }

        /// <summary>
        /// Private: CreateDocumentInfo validates the frame before calling it. The view and buffer
        /// are stored as given, and their editor-layer counterparts are resolved later.
        /// </summary>
        private DocumentInfo([Required]IServiceProvider serviceProvider,
                            [Required]IVsWindowFrame frame, [Required]Window window,
                            [Required]ILanguageAdapterFactory languageAdapterFactory,
                            IVsTextView vsTextView, IVsTextLines vsTextLines,
                            IVsHierarchy vsHierarchy,
                            [Required]string fileName,
                            uint cookie)
        {
            VsHierarchy = vsHierarchy;

            Frame = frame;
            Window = window;
            this.languageAdapterFactory = languageAdapterFactory;
            FileName = fileName;
            Cookie = cookie;

            // The adapters factory comes from the component model service, so SComponentModel must
            // be resolvable through the service provider whenever a DocumentInfo is built.
            var componentModel = (IComponentModel) ServiceProviderHelper.GetServiceChecked(serviceProvider,
                                                                                  typeof (SComponentModel));

            _editorAdaptersFactoryService = componentModel.GetServiceChecked<IVsEditorAdaptersFactoryService>();
            VsTextView = vsTextView;
            VsTextBuffer = vsTextLines;
        }

        public static DocumentInfo CreateDocumentInfo(
                            [Required]IServiceProvider serviceProvider,
                            [Required]IVsWindowFrame frame,
                            [Required]IVsHierarchy hierarchy,
                            [Required]ILanguageAdapterFactory languageAdapterFactory,
                            [Required]string path,
                            uint cookie)
        {
            object docData;

            // If the caption cannot be read, none of the steps below run and the method returns
            // null.
            if (frame.GetProperty((int) __VSFPROPID.VSFPROPID_Caption, out docData) == VSConstants.S_OK)
            {
                // Check that we support this editor.
                string caption = docData as string;
                // A caption that is not a string skips the support check instead of rejecting the
                // document.
                if (caption != null && !languageAdapterFactory.IsSourceCodeFileCaptionSupported(caption))
                    return null;

                object docView;

                // An OutOfMemoryException from reading DocView is caught and treated like an
                // unsupported document.
                try
                {
                    if (frame.GetProperty((int) __VSFPROPID.VSFPROPID_DocView, out docView) != VSConstants.S_OK)
                        return null;
                }
                catch (OutOfMemoryException)
                {
                    // Sometimes, we get the OutOfMemory exception here and we don't know why - maybe this is a bug in the CPS.
                    return null;
                }

                
                // Only code windows are handled; any other document view gives null here.
                var vsCodeWindow = docView as IVsCodeWindow;
                if (vsCodeWindow == null)
                    return null;

                // Get primary editor.
                IVsTextView vsTextView;
                try
                {
                    // The primary view becomes VsTextView. A NullReferenceException from this call
                    // is treated the same as a failure code.
                    if (vsCodeWindow.GetPrimaryView(out vsTextView) != VSConstants.S_OK)
                        return null;
                }
                catch (NullReferenceException)
                {
                    return null;
                }

                IVsTextLines vsTextLines;
                // Both a failing result code and a null buffer end creation.
                if (vsCodeWindow.GetBuffer(out vsTextLines) != VSConstants.S_OK)
                    return null;

                if (vsTextLines == null)
                    return null;

                // Now get the Window.
                object docWindow;
                // The automation Window is needed later to reach Document.ProjectItem and its code
                // model.
                if (frame.GetProperty((int) __VSFPROPID.VSFPROPID_ExtWindowObject, out docWindow) != VSConstants.S_OK)
                    return null;

                var window = docWindow as Window;
                if (window == null)
                    return null;

                // Check that the CodeModel is available.
                CodeModel codeModel;
                // Any exception while reading the document or its project item rejects the
                // document.
                try
                {
                    if (window.Document == null || window.Document.ProjectItem == null)
                        return null;

                    codeModel = window.Document.ProjectItem.FileCodeModel;
                }
                catch
                {
                    return null;
                }

                // A missing code model is accepted only when the hierarchy is a shared project.
                if (codeModel == null && !hierarchy.IsSharedProject())
                    return null;


                // The message is formatted only when information tracing is enabled.
                if (TraceUtility.TraceInformationEnabled)
                {
                    TraceUtility.TraceInformation(string.Format("DocumentInfo created, {0}, {1}", cookie, path));
                }


                // Create the DocumentInfo.
                return new DocumentInfo(serviceProvider, frame, window,
                                        languageAdapterFactory,
                                        vsTextView, vsTextLines,
                                        hierarchy,
                                        path, cookie);
            }

            return null;
        }

        /// <summary>
        /// Gets the name of the project to which this file belongs.
        /// </summary>
        public string GetActiveProjectAssemblyName()
        {
            // Reads the AssemblyName property stored in the active project's file. Returns null
            // when the active project doesn't expose IVsBuildPropertyStorage.
            var vsProject = DteHelpers.GetActiveProject(this.VsHierarchy) as IVsBuildPropertyStorage;
            if (vsProject != null)
            {
                string projectName;
                vsProject.GetPropertyValue("AssemblyName", null, (uint)_PersistStorageType.PST_PROJECT_FILE, out projectName);
                return projectName;
            }

            return null;
        }

        /// <summary>
        /// Returns true only when both a FileCodeModel and a language adapter are found.
        /// fileCodeModel can still be non-null on a false result, when no adapter matches its
        /// language.
        /// </summary>
        public bool TryGetActiveFileCodeModel(out FileCodeModel fileCodeModel, out ILanguageAdapter language)
        {
            try
            {
                if (this.Window.Document == null || this.Window.Document.ProjectItem == null)
                {
                    fileCodeModel = null;
                    language = null;
                    return false;
                }

                fileCodeModel = this.Window.Document.ProjectItem.FileCodeModel;
            }
            catch (Exception)
            {
                // Most likely a bug in CPS that we can not fix or workaround now.
                fileCodeModel = null;
                language = null;
                return false;
            }

            // Sharepoint projects have no fileCodeModel, let's select the first one
            if (fileCodeModel == null)
            {
                // Fallback: looks up the document's first file name across the active project and
                // uses that item's code model.
                var vsProject = this.VsHierarchy.GetActiveProject();
                Project project = vsProject.ToDteProject();

                if (project != null)
                {
                    try
                    {
                        var projectItem = project.ProjectItems.FindProjectItem(this.Window.Document.ProjectItem.FileNames[0]);
                        if (projectItem != null)
                        {
                            fileCodeModel = projectItem.FileCodeModel;
                        }
                    }
                    catch (Exception)
                    {
                        // Most likely a bug in CPS that we can not fix or workaround now.
                        language = null;
                        fileCodeModel = null;
                        return false;
                    }
                }
            }

            if (fileCodeModel == null)
            {
                language = null;
                return false;
            }

            // FileCodeModel.Language is a GUID string, and that GUID selects the adapter.
            language = this.languageAdapterFactory.GetLanguageAdapter(new Guid(fileCodeModel.Language));
            return language != null;
        }

        public FileCodeModel GetActiveFileCodeModel()
        {
            FileCodeModel fileCodeModel;
            ILanguageAdapter language;
            // The success flag is ignored, so a code model whose language has no adapter is still
            // returned. Null means no code model was found.
            TryGetActiveFileCodeModel(out fileCodeModel, out language);
            return fileCodeModel;
        }
    }
}
