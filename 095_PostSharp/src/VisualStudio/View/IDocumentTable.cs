/*
 * Contract that looks up one DocumentInfo by file path, returns all documents as an immutable
 * list, and raises events when documents open or close.
 */
using System;
using System.Collections.Immutable;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.View
{
    public interface IDocumentTable
    {
        event EventHandler<DocumentEventArgs> DocumentOpened;

        event EventHandler<DocumentEventArgs> DocumentClosed;

        DocumentInfo GetDocumentInfo(string filePath);

        ImmutableList<DocumentInfo> GetDocuments();
    }
}
