/*
 * Wraps one open Visual Studio code editor window as an immutable record that ties together its
 * frame, DTE window, legacy text view and buffer, project and file name. CreateDocumentInfo is the
 * entry point. It walks the frame's properties one by one and returns null as soon as any lookup
 * fails, so callers must check for null rather than catch exceptions. The protected constructor
 * only stores what the factory gathered and sets up lazy adapters that turn the legacy view and
 * buffer into editor-model objects on first use. The later methods reread the DTE window's
 * document on every call, so they see its current project item.
 */
using System;
using System.Diagnostics.Contracts;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Model.Code
{
    
    [Immutable]
    public class DocumentInfo
    {
              
        /// <summary>
        /// Resolved from VsTextView through the editor adapters service the first time Value is
        /// read, not at construction.
        /// </summary>
        [Reference]
        public readonly Lazy<IWpfTextView> WpfTextView;

        [Reference]
        public readonly Lazy<ITextBuffer> TextBuffer;

        /// <summary>
        /// Used only by TryGetActiveFileCodeModel, to map the code model's language GUID to an
        /// adapter.
        /// </summary>
        [Reference]
        private readonly ILanguageAdapterFactory languageAdapterFactory;

        [Reference]
        public ProjectInfo ProjectInfo { get; }
        
        [Reference]
        public IVsWindowFrame Frame { get; }

        [Reference]
        public Window Window { get; }
       
        [Reference]
        public IVsTextLines VsTextBuffer { get; }

        [Reference]
        public IVsTextView VsTextView { get; }
     
        public string FileName { get; }

        public uint Cookie { get; }        

        /// <summary>
        /// Every failed step returns null instead of throwing. The order matters because each step
        /// uses what the previous one produced: the code window from DocView supplies both the
        /// primary view and the buffer.
        /// </summary>
        public static DocumentInfo CreateDocumentInfo( [Required] IServiceProvider serviceProvider, [Required] IVsWindowFrame frame, [Required] IVsHierarchy hierarchy, [Required] ILanguageAdapterFactory languageAdapterFactory, [Required] IQuickActionContextProjectTable projectTable, [Required] string path, uint cookie )
        {            
            object caption;
            if (frame.GetProperty( (int) __VSFPROPID.VSFPROPID_Caption, out caption ) != VSConstants.S_OK )
            {
                return null;
            }

            // A caption that is not a string skips this filter and goes on to the next checks.
            // Only a string caption that the factory does not support stops here.
            if (caption is string captionString && !languageAdapterFactory.IsSourceCodeFileCaptionSupported( captionString ))
            {
                return null;
            }
            
            object docWindow;
            try
            {
                // An OutOfMemoryException while reading the doc view is handled the same way as a
                // failed HRESULT.
                if (frame.GetProperty( (int) __VSFPROPID.VSFPROPID_DocView, out docWindow ) != VSConstants.S_OK )
                {
                    return null;
                }
            }
            catch (OutOfMemoryException)
            {
                return null;
            }

            // Only views that are IVsCodeWindow go on; any other doc view object yields null.
            if (!(docWindow is IVsCodeWindow codeWindow))
            {
                return null;
            }

            IVsTextView primaryView;

            try
            {
                if (codeWindow.GetPrimaryView(out primaryView) != VSConstants.S_OK)
                {
                    return null;
                }
            }
            catch (NullReferenceException)
            {
                return null;
            }

            IVsTextLines textBuffer;
            
            // Both a failing HRESULT and a null buffer returned with S_OK end here.
            if (codeWindow.GetBuffer(out textBuffer) != VSConstants.S_OK)
            {
                return null;
            }

            if (textBuffer == null)
            {
                return null;
            }

            // The extensibility window object must be a DTE Window; it is stored and later read
            // again by TryGetActiveFileCodeModel.
            if ( frame.GetProperty(  (int) __VSFPROPID.VSFPROPID_ExtWindowObject, out object docData ) != VSConstants.S_OK )
            {
                return null;
            }

            if ( !(docData is Window window) )
            {
                return null;
            }
            
            FileCodeModel fileCodeModel;
            // Any exception from the DTE document or its project item is swallowed and treated as
            // no document.
            try
            {
                if (window.Document == null || window.Document.ProjectItem == null)
                {
                    return null;
                }
                
                fileCodeModel = window.Document.ProjectItem.FileCodeModel;
            }
            catch
            {
                return null;
            }

            // A missing code model is tolerated only for shared projects;
            // TryGetActiveFileCodeModel later looks their code model up through the active
            // project.
            if (fileCodeModel == null)
            {
                if (!hierarchy.IsSharedProject())
                {
                    return null;
                }
            }

            ProjectInfo projInfo;
            // The project must already be present in projectTable, otherwise a warning is traced
            // (gated by the information switch) and null is returned.
            if (!hierarchy.TryGetProjectInfo(projectTable, out projInfo))
            {
                if (TraceUtility.TraceInformationEnabled)
                {
                    TraceUtility.TraceWarning( $"Project not found for document, {cookie}, {path}" );
                }

                return null;
            }
            
            var document = new DocumentInfo( serviceProvider, frame, window, languageAdapterFactory, primaryView, textBuffer, projInfo, path, cookie );

            if (TraceUtility.TraceInformationEnabled)
            {
                TraceUtility.TraceInformation( $"DocumentInfo created, {cookie}, {path}" );
            }

            return document;
        }

        protected DocumentInfo( [Required] IServiceProvider serviceProvider, [Required] IVsWindowFrame frame, [Required] Window window, [Required] ILanguageAdapterFactory languageAdapterFactory, IVsTextView vsTextView, IVsTextLines vsTextLines, ProjectInfo projectInfo, [Required] string fileName, uint cookie )
        {
            ProjectInfo = projectInfo;
            Frame = frame;
            Window = window;
            this.languageAdapterFactory = languageAdapterFactory;
            FileName = fileName;
            Cookie = cookie;
            // The adapters service is fetched once here and captured by both lazy initializers
            // below.
            var componentModel = (IComponentModel) serviceProvider.GetServiceChecked( typeof(SComponentModel) );
            var _editorAdaptersFactoryService = componentModel.GetServiceChecked<IVsEditorAdaptersFactoryService>();

            VsTextView = vsTextView;
            VsTextBuffer = vsTextLines;

            this.WpfTextView = new Lazy<IWpfTextView>( () => _editorAdaptersFactoryService.GetWpfTextView( this.VsTextView ) );

            this.TextBuffer =
                new Lazy<ITextBuffer>( () => _editorAdaptersFactoryService.GetDocumentBuffer( (IVsTextBuffer) this.VsTextBuffer ) );            
        }
        
        /// <summary>
        /// Reads the AssemblyName property from the project file of the hierarchy's active project.
        /// The HRESULT is ignored, so the result is whatever the call leaves in value. Returns null
        /// when the active project does not expose IVsBuildPropertyStorage.
        /// </summary>
        public string GetActiveProjectAssemblyName()
        {
            if ( DteHelpers.GetActiveProject( this.ProjectInfo.VsHierarchy ) is IVsBuildPropertyStorage buildPropertyStorage)
            {
                buildPropertyStorage.GetPropertyValue( "AssemblyName", null, (uint) _PersistStorageType.PST_PROJECT_FILE,
                    out string value );

                return value;
            }

            return null;
        }       
      
        /// <summary>
        /// Returns true only when a code model is found and its Language GUID maps to an adapter.
        /// When the language is unknown, false is returned but fileCodeModel can still be non-null.
        /// </summary>
        public bool TryGetActiveFileCodeModel( out FileCodeModel fileCodeModel, out ILanguageAdapter language )
        {
            try
            {
                if ( this.Window.Document == null || this.Window.Document.ProjectItem == null )
                {
                    fileCodeModel = null;
                    language = null;
                    return false;
                }

                fileCodeModel = this.Window.Document.ProjectItem.FileCodeModel;
            }
            catch ( Exception )
            {
                fileCodeModel = null;
                language = null;
                return false;
            }

            if ( fileCodeModel == null )
            {
                // if we failed to get proper language type from a shared project,
                // then proceed manually.

                var project = DteHelpers.GetActiveProject( this.ProjectInfo.VsHierarchy ).ToDteProject();

                // Searches the active project's items for the same file, by the first of its
                // FileNames. Any exception during the search returns false.
                if ( project != null )
                {
                    try
                    {
                        var projectItem = DteHelpers.FindProjectItem(
                            project.ProjectItems,
                            this.Window.Document.ProjectItem.FileNames[0] );

                        if ( projectItem != null )
                        {
                            fileCodeModel = projectItem.FileCodeModel;
                        }
                    }
                    catch ( Exception )
                    {
                        language = null;
                        fileCodeModel = null;
                        return false;
                    }
                }
            }

            if ( fileCodeModel == null )
            {
                language = null;
                return false;
            }
            
            // fileCodeModel.Language is a GUID string; new Guid throws if it is not in GUID
            // format.
            language = this.languageAdapterFactory.GetLanguageAdapter( new Guid( fileCodeModel.Language ) );
            return language != null;
        }

        /// <summary>
        /// Ignores the success flag. It returns the code model even when no language adapter
        /// matches, and null when no code model was found.
        /// </summary>
        public FileCodeModel GetActiveFileCodeModel()
        {
            TryGetActiveFileCodeModel( out var fileCodeModel, out var _ );
            return fileCodeModel;
        }
    }
}
