using System;
using PostSharp.Extensibility;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Project = EnvDTE.Project;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;
using ProjectItem = EnvDTE.ProjectItem;
using PostSharp.VisualStudio.Services.Language;
using TraceUtility = PostSharp.Settings.TraceUtility;

namespace PostSharp.VisualStudio.Model.Code
{
    /// <summary>
    /// Immutable class that models an open <b>document</b> and provides its most important per-document services.
    /// Also, it maintains references to important Visual Studio simple artifacts (like <see cref="EnvDTE.Window"/>)
    /// required by these services. For example, the <see cref="CodeInfoProvider"/> uses the <see cref="DocumentInfo"/>
    /// to access the code model of the document. This service requires access to the <see cref="EnvDTE.Document"/>.
    /// </summary>
    [ImmutableAttribute]
    [Aggregatable]
    public class DocumentInfo
    {
        [Reference]
        private readonly ILanguageAdapterFactory languageAdapterFactory;

        [Reference]
        public readonly Lazy<IWpfTextView> WpfTextView;

        [Reference]
        public readonly Lazy<ITextBuffer> TextBuffer;

        // implement getter WpfTextView and TextBuffer in this way since if we try to inject it into MEF in other way like in Test session, it can't be loaded and some Microsoft assembly can throw some exception. 

        [CanBeNull]
        [Reference]
        public IVsWindowFrame Frame { get; }

        [Reference]
        public Window Window { get; }

        [Reference]
        public IVsTextLines VsTextBuffer { get; }

        [Reference]
        public IVsTextView VsTextView { get; }

        [Reference]
        public ProjectInfo ProjectInfo { get; }

        public string FileName { get; }

        public uint Cookie { get; }

        /// <summary>
        /// Builds the model for a window frame, or returns null whenever any step fails: no
        /// caption, no code window, primary view or buffer, no DTE window or project item, or a
        /// project not in the project table. Callers must treat null as "not a document we model".
        /// </summary>
        [CanBeNull]
        public static DocumentInfo CreateDocumentInfo(
            [NotNull, Required] IServiceProvider serviceProvider,
            [NotNull, Required] IVsWindowFrame frame,
            [NotNull, Required] IVsHierarchy hierarchy,
            [NotNull, Required] ILanguageAdapterFactory languageAdapterFactory,
            [NotNull, Required] IQuickActionContextProjectTable projectTable,
            [NotNull, Required] string path,
            uint cookie)
        {
            object windowFrameValue;
            if (frame.GetProperty((int)__VSFPROPID.VSFPROPID_Caption, out windowFrameValue) != VSConstants.S_OK)
                return null;

            var documentExtension = windowFrameValue as string;

            // Check extension of active document
            if (documentExtension == null
                || !languageAdapterFactory.IsSourceCodeFileCaptionSupported(documentExtension))
                return null;

            // pointer to the IVsCodeWindow
            object ivsCodeWindowValue;
            try
            {
                // Reading the document view can throw out of memory on some frames; that case is
                // treated like any other failed lookup.
                if (frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out ivsCodeWindowValue) != VSConstants.S_OK)
                    return null;
            }
            catch (OutOfMemoryException)
            {
                return null;
            }

            // get code window from the document
            var ivsCodeWindow = ivsCodeWindowValue as IVsCodeWindow;

            // if null, there is no current code window so exit
            if (ivsCodeWindow == null)
                return null;

            // get the active text view
            IVsTextView vsTextView;
            try
            {
                // Catches the null reference thrown by some code windows so they are skipped
                // rather than failing document tracking.
                if (ivsCodeWindow.GetPrimaryView(out vsTextView) != VSConstants.S_OK)
                    return null;
            }
            catch (NullReferenceException)
            {
                return null;
            }

            // get the text buffer
            IVsTextLines vsTextLines;
            if (ivsCodeWindow.GetBuffer(out vsTextLines) != VSConstants.S_OK)
                return null;

            // if null, return
            if (vsTextLines == null)
                return null;

            // get the window of the document from the window frame
            object windowValue;
            if (frame.GetProperty((int)__VSFPROPID.VSFPROPID_ExtWindowObject, out windowValue) != VSConstants.S_OK)
                return null;

            var window = windowValue as Window;

            if (window == null)
                return null;

            FileCodeModel fileCodeModel;

            try
            {
                // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                if (window.Document == null || window.Document.ProjectItem == null)
                    return null;

                // Reading FileCodeModel can throw for items that are not source files, so the
                // whole lookup sits inside the catch.
                fileCodeModel = window.Document.ProjectItem.FileCodeModel;
            }
            catch (Exception)
            {
                // It may happen if file is not a SourceCodeFile (e.g. the add new file dialog).
                return null;
            }

            // when we have a shared project file, the fileCodeModel may be null, but we don't want this file
            // to be excluded from post sharp installation/configuration, since we need to install a shim in
            // the shared project in this scenario
            if (fileCodeModel == null && !hierarchy.IsSharedProject())
                return null;

            ProjectInfo projectInfo;
            // A document whose hierarchy has no entry in the project table gets no model, since
            // ProjectInfo is required by every later service.
            if (!QuickActionContextFactoryHelpers.TryGetProjectInfo(hierarchy, projectTable, out projectInfo))
            {
                if (TraceUtility.TraceInformationEnabled)
                {
                    TraceUtility.TraceWarning(string.Format("Project not found for document, {0}, {1}", cookie, path));
                }
                return null;
            }
            DocumentInfo documentInfo = new DocumentInfo(
                serviceProvider,
                frame,
                window,
                languageAdapterFactory,
                vsTextView,
                vsTextLines,
                projectInfo,
                path, 
                cookie);
            
            if (TraceUtility.TraceInformationEnabled)
            {
                TraceUtility.TraceInformation(string.Format("DocumentInfo created, {0}, {1}", cookie, path));
            }

            return documentInfo;
        }

        protected DocumentInfo(
            [NotNull, Required] IServiceProvider serviceProvider,
            [NotNull, Required] IVsWindowFrame frame,
            [NotNull, Required] Window window,
            [NotNull, Required] ILanguageAdapterFactory languageAdapterFactory,
            IVsTextView vsTextView,
            [NotNull] IVsTextLines vsTextLines,
            [NotNull] ProjectInfo projectInfo,
            [NotNull, Required]string fileName,
            uint cookie)
        {
            // ReSharper disable ExplicitCallerInfoArgument
            // ReSharper disable ConditionIsAlwaysTrueOrFalse

            this.ProjectInfo = projectInfo;
            this.Frame = frame;
            this.Window = window;
            this.languageAdapterFactory = languageAdapterFactory;
            this.FileName = fileName;
            this.Cookie = cookie;

            // The editor adapters service is captured here so the lazy views below can be built
            // later without the service provider.
            var componentModel = (IComponentModel)ServiceProviderHelper.GetServiceChecked(serviceProvider, typeof(SComponentModel));
            var _editorAdaptersFactoryService = componentModel.GetServiceChecked<IVsEditorAdaptersFactoryService>();
            this.VsTextView = vsTextView;
            this.VsTextBuffer = vsTextLines;

            // Both adapters are created lazily, so the WPF view and buffer are resolved only on
            // first use, not while the document is being registered.
            this.WpfTextView = new Lazy<IWpfTextView>(() => _editorAdaptersFactoryService.GetWpfTextView(this.VsTextView));
            this.TextBuffer = new Lazy<ITextBuffer>(() => _editorAdaptersFactoryService.GetDocumentBuffer((IVsTextBuffer)this.VsTextBuffer));
            // ReSharper restore ConditionIsAlwaysTrueOrFalse
            // ReSharper restore ExplicitCallerInfoArgument
        }

        /// <summary>
        /// Returns null when the active project exposes no build property storage; otherwise
        /// returns the project-file AssemblyName, whose lookup result code is not checked.
        /// </summary>
        public string GetActiveProjectAssemblyName()
        {
            var buildPropertyStorage = this.ProjectInfo.VsHierarchy.GetActiveProject() as IVsBuildPropertyStorage;
            if (buildPropertyStorage != null)
            {
                string name;
                buildPropertyStorage.GetPropertyValue("AssemblyName", null, (uint)_PersistStorageType.PST_PROJECT_FILE, out name);
                return name;
            }

            return null;
        }

        /// <summary>
        /// Returns true only when both a code model and a language adapter for its language were
        /// found; both out values are null whenever it returns false.
        /// </summary>
        public bool TryGetActiveFileCodeModel(out FileCodeModel fileCodeModel, out ILanguageAdapter language)
        {
            try
            {
                // ReSharper disable once ConditionIsAlwaysTrueOrFalse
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
                // It may happen if file is not a SourceCodeFile (e.g. the add new file dialog).
                fileCodeModel = null;
                language = null;
                return false;
            }


            if (fileCodeModel == null)
            {
                // When the window's own project item gives no code model, the same file is looked
                // up again by its first file name in the active project's items.
                var project = DteHelpers.ToDteProject(DteHelpers.GetActiveProject(this.ProjectInfo.VsHierarchy));
                if (project != null)
                {
                    try
                    {
                        var projectItem = DteHelpers.FindProjectItem(project.ProjectItems, this.Window.Document.ProjectItem.FileNames[0]);
                        if (projectItem != null)
                        {
                            fileCodeModel = projectItem.FileCodeModel;
                        }
                    }
                    catch (Exception)
                    {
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

            // FileCodeModel.Language is a GUID string; a language the factory does not know yields
            // a null adapter and false.
            language = this.languageAdapterFactory.GetLanguageAdapter(new Guid(fileCodeModel.Language));
            return language != null;
        }

        /// <summary>
        /// Ignores the success flag, so the result can be null, or a code model whose language has
        /// no adapter.
        /// </summary>
        public FileCodeModel GetActiveFileCodeModel()
        {
            FileCodeModel fileCodeModel;
            ILanguageAdapter language;
            this.TryGetActiveFileCodeModel(out fileCodeModel, out language);
            return fileCodeModel;
        }
    }
}
