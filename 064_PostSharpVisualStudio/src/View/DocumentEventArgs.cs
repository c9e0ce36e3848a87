namespace PostSharp.VisualStudio.View
{
    using System;
    using PostSharp.VisualStudio.Model.Code;

    internal class DocumentEventArgs : EventArgs
    {
        public  DocumentEventArgs(DocumentInfo document)
        {
            this.Document = document;
        }

        public DocumentInfo Document
        {
            get;
            protected set;
        }
    }
}
