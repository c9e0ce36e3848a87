/*
 * Keeps a cache of DocumentInfo objects keyed by file name, ignoring case, that mirrors a
 * DocumentTableSource, and re-raises that source's open and close events as its own. The source's
 * add, remove, invalidate and load notifications update, drop or rebuild the cache. It is first
 * filled when the IDE finishes initializing or when the source reports a load. Between an
 * invalidation and the next rebuild the cache is null, so lookups return an empty list or null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using IVsRunningDocumentTable = Microsoft.VisualStudio.Shell.Interop.IVsRunningDocumentTable;

namespace PostSharp.VisualStudio.View
{
    [Export(typeof(IDocumentTable))]
    [ReaderWriterSynchronized]
    internal class DocumentTable : IDocumentTable, IPackageExtensionService, IDisposable
    {
        [Reference]
        private readonly DocumentTableSource source;

        [Child(ItemsRelationship = RelationshipKind.Custom)]private AdvisableDictionary<string, DocumentInfo> documents;

        public event EventHandler<DocumentEventArgs> DocumentOpened;
        public event EventHandler<DocumentEventArgs> DocumentClosed;

        [ImportingConstructor]
        public DocumentTable([Import(typeof(SVsServiceProvider))] IServiceProvider site, Lazy<ILanguageAdapterFactory> languageAdapterFactory, IQuickActionContextProjectTable projectTable)
        {
            this.source = new DocumentTableSource(site, languageAdapterFactory, projectTable);
            this.source.DocumentAdded += this.OnDocumentAdded;
            this.source.DocumentRemoved += this.OnDocumentRemoved;
            this.source.DocumentCollectionInvalidated += this.OnDocumentsCollectionInvalidated;
            this.source.DocumentCollectionLoaded += this.OnDocumentsCollectionLoaded;
            this.source.DocumentOpened += this.OnDocumentOpened;
            this.source.DocumentClosed += this.OnDocumentClosed;
        }

        [Writer]
        private void OnDocumentAdded(object sender, DocumentEventArgs documentEventArgs)
        {
            // Documents added while the cache is null, either before the first fill or after an
            // invalidation, are not recorded here.
            if (this.documents != null)
            {
                // The indexer is used rather than Add, so a repeated add for the same file name,
                // compared ignoring case, replaces the existing entry.
                this.documents[documentEventArgs.Document.FileName] = documentEventArgs.Document;
            }
        }

        [Writer]
        private void OnDocumentRemoved(object sender, DocumentEventArgs documentEventArgs)
        {
            this.documents?.Remove(documentEventArgs.Document.FileName);
        }

        [Writer]
        private void OnDocumentsCollectionInvalidated(object sender, EventArgs eventArgs)
        {
            // The cache is set to null rather than emptied, which makes readers report no
            // documents until InitializeCollection builds a new dictionary.
            this.documents = null;
        }

        private void OnDocumentsCollectionLoaded(object sender, EventArgs e)
        {
            this.InitializeCollection();
        }

        private void OnDocumentOpened(object sender, DocumentEventArgs documentEventArgs)
        {
            this.DocumentOpened?.Invoke(this, documentEventArgs);
        }

        private void OnDocumentClosed(object sender, DocumentEventArgs documentEventArgs)
        {
            this.DocumentClosed?.Invoke(this, documentEventArgs);
        }

        [Writer]
        private void InitializeCollection()
        {
            var documents = this.source.GetDocuments();

            // The ordinal ignore-case comparer means "C:\A.cs" and "c:\a.cs" resolve to the same
            // entry, both here and in GetDocumentInfo.
            this.documents = new AdvisableDictionary<string, DocumentInfo>( documents.Count, StringComparer.OrdinalIgnoreCase );
            foreach (var document in documents)
            {
                this.documents.Add(document.FileName, document);
            }
        }

        [Reader]
        public ImmutableList<DocumentInfo> GetDocuments()
        {
            // The values are copied into an immutable snapshot, so callers can enumerate them
            // after the reader lock is released. A null cache yields the empty list.
            return this.documents?.Values.ToImmutableList() ?? ImmutableList<DocumentInfo>.Empty;
        }

        [Reader]
        public DocumentInfo GetDocumentInfo(string filePath)
        {
            DocumentInfo document = null;
            // When the cache is null, the comparison becomes null == true, which is false, so the
            // method returns null just as it does for an unknown path.
            return this.documents?.TryGetValue( filePath, out document ) == true ? document : null;
        }


        void IPackageExtensionService.OnIdeInitialized()
        {
            this.InitializeCollection();
        }
        public void Dispose()
        {
            this.source?.Dispose();
        }
    }
}
