/*
 * Document tracking: open and close events, a nullable lookup by file path, and all documents as
 * an ImmutableList snapshot that later changes can't alter.
 */
using System;
using System.Collections.Immutable;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.View;

public interface IDocumentTable : IAsyncInitializedService
{
    event EventHandler<DocumentEventArgs>? DocumentOpened;
    event EventHandler<DocumentEventArgs>? DocumentClosed;
        
    PsDocumentInfo? GetDocumentInfo(string filePath);

    ImmutableList<PsDocumentInfo> GetDocuments();
}
