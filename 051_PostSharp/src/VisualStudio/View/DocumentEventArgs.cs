/*
 * Event data that carries the DocumentInfo of a document window when it is opened or closed.
 */
using System;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.View
{
    internal class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs( DocumentInfo document )
        {
            Document = document;
        }

        public DocumentInfo Document { get; protected set; }
    }
}
