/*
 * Carries the project document that a document-window event concerns; subclasses may replace it
 * through the protected setter.
 */
namespace PostSharp.VisualStudio.View
{
    using System;
    using PostSharp.VisualStudio.Model.ProjectSystem;

    public class DocumentEventArgs : EventArgs
    {
        public  DocumentEventArgs(PsDocumentInfo document)
        {
            this.Document = document;
        }

        public PsDocumentInfo Document
        {
            get;
            protected set;
        }
    }
}
