/*
 * Gathers, for one Visual Studio document window, the text buffer, frame, automation window, file
 * code model, language adapter and code window, but only when every part can be obtained.
 * GetDocumentInfo walks the frame step by step through caption, document view, buffer, automation
 * window, code model and language. It returns null at the first step that fails, so callers need
 * only handle null. The private constructor then checks the required parts and stores them as
 * read-only properties.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services;
using EnvDTE;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PostSharp.VisualStudio.Model.Code
{
    public class DocumentInfo
    {
             

        /// <summary>
        /// codeModel is the only argument not checked here; GetDocumentInfo never passes it as
        /// null.
        /// </summary>
        private DocumentInfo(IVsTextLines lines, IVsWindowFrame frame, EnvDTE.Window window, FileCodeModel codeModel, ILanguageAdapter languageAdapter, IVsCodeWindow codeWindow)
        {
            if ( lines == null )
            {
                throw new ArgumentNullException("lines");
            }

            if ( frame == null )
            {
                throw new ArgumentNullException("frame");
            }

            if ( window == null )
            {
                throw new ArgumentNullException("window");
            }

            if ( languageAdapter == null )
            {
                throw new ArgumentException("languageAdapter");
            }

            if ( codeWindow == null )
            {
                throw new ArgumentNullException("codeWindow");
            }

            Lines = lines;
            Frame = frame;
            Window = window;
            FileCodeModel = codeModel;
            LanguageAdapter = languageAdapter;
            CodeWindow = codeWindow;
        }


        public static DocumentInfo GetDocumentInfo( IVsWindowFrame frame, ILanguageAdapterFactory languageAdapterFactory )
        {
            object value;
            int hr;

            // The caption check comes first and cheaply filters out non-C# windows; trimming
            // trailing '*' lets a caption such as "Program.cs*" pass.
            int i = frame.GetProperty((int)__VSFPROPID.VSFPROPID_Caption, out value);
            if (i != VSConstants.S_OK)
            {
                return null;
            }

            string name = value as string;
            if (name == null || !name.TrimEnd('*').EndsWith(".cs", StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }


            try
            {
                // An OutOfMemoryException while fetching the document view is treated as "no
                // document" rather than propagated.
                hr = frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out value);
                if (hr != VSConstants.S_OK)
                {
                    return null;
                }
            }
            catch (OutOfMemoryException)
            {
                return null;
            }

            // Only code editor views continue; any other kind of document view yields null.
            IVsCodeWindow codeWindow = value as IVsCodeWindow;
            if (codeWindow == null)
                return null;

            IVsTextLines lines;

            hr = codeWindow.GetBuffer(out lines);
            if (hr != VSConstants.S_OK)
            {
                return null;
            }

            if (lines == null)
            {
                return null;
            }

            // ExtWindowObject supplies the EnvDTE Window, through which the project item and its
            // code model are reached.
            hr = frame.GetProperty((int)__VSFPROPID.VSFPROPID_ExtWindowObject, out value);
            if (hr != VSConstants.S_OK)
            {
                return null;
            }

            Window window = value as Window;
            if (window == null)
            {
                return null;
            }

            FileCodeModel fileCodeModel;
            // Any exception while reading Document, ProjectItem or FileCodeModel yields null, as
            // does a document with no project item.
            try
            {
                if ( window.Document == null || window.Document.ProjectItem == null )
                {
                    return null;
                }

                fileCodeModel = window.Document.ProjectItem.FileCodeModel;
            }
            catch
            {
                return null;
            }

            if (fileCodeModel == null)
                return null;

            // The code model's Language string is parsed as a GUID, and new Guid throws
            // FormatException if it is not one, which is not caught here. A language the factory
            // does not support returns null.
            ILanguageAdapter languageAdapter = languageAdapterFactory.GetLanguageAdapter(new Guid(fileCodeModel.Language));
            if ( languageAdapter == null )
            {
                return null;
            }

            return new DocumentInfo(lines, frame, window, fileCodeModel, languageAdapter, codeWindow);
        }

        public IVsTextLines Lines { get; private set; }
        public IVsWindowFrame Frame { get; private set; }
        public Window Window { get; private set; }
        public FileCodeModel FileCodeModel { get; private set; }
        public ILanguageAdapter LanguageAdapter { get; private set; }
        public IVsCodeWindow CodeWindow { get; private set; }
    }
}
