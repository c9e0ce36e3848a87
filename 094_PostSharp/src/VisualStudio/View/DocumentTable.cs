/*
 * Keeps a lazily built cache of DocumentInfo keyed by file name over a wrapped
 * DocumentTableSource, and re-raises that source's open and close events as its own. The source's
 * add and remove events patch the cache only once it exists, while a collection-changed event
 * drops it so that the next read rebuilds it from the source's full list. Reads run under an
 * upgradeable reader lock so that a rebuild can upgrade to the writer lock that
 * InitializeCollection takes. Dispose releases the wrapped source.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Events;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.View
{
    [Export(typeof(IDocumentTable))]
    [ReaderWriterSynchronized]
    internal class DocumentTable : IDocumentTable, IDisposable
    {
        public event EventHandler<DocumentEventArgs> DocumentOpened;
        public event EventHandler<DocumentEventArgs> DocumentClosed;

        /// <summary>
        /// Collections of documents identified by their file path.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableDictionary<string, DocumentInfo> documents;

        /// <summary>
        /// The wrapped source of document events.
        /// </summary>
        [Reference]
        private readonly DocumentTableSource source;

        protected DocumentTable(IServiceProvider site, Lazy<ILanguageAdapterFactory> languageAdapterFactory)
        {
            // Decouple the wrapped DocumentTableSource by subscribing to its events.
            this.source = new DocumentTableSource(site, languageAdapterFactory);
            // The handlers are attached before any read, so the cache never misses a change made
            // after it is built.
            this.source.DocumentAdded += this.OnDocumentAdded;
            this.source.DocumentRemoved += this.OnDocumentRemoved;
            this.source.DocumentsCollectionChanged += this.OnDocumentsCollectionChanged;
            this.source.DocumentOpened += this.OnDocumentOpened;
            this.source.DocumentClosed += this.OnDocumentClosed;
        }

        [Writer]
        private void OnDocumentAdded(object sender, DocumentEventArgs documentEventArgs)
        {
            // While the cache is null, changes are ignored, because the next read rebuilds it from
            // the source's current state.
            if (this.documents != null)
            {
                // The indexer is used instead of Add, so a second add for the same file name
                // replaces the entry.
                this.documents[documentEventArgs.Document.FileName] = documentEventArgs.Document;
            }
        }

        [Writer]
        private void OnDocumentRemoved(object sender, DocumentEventArgs documentEventArgs)
        {
            if (this.documents != null)
            {
                this.documents.Remove(documentEventArgs.Document.FileName);
            }
        }

        [Writer]
        private void OnDocumentsCollectionChanged(object sender, EventArgs eventArgs)
        {
            // The cache is set to null rather than cleared, which forces a complete rebuild on the
            // next GetDocuments or GetDocumentInfo call.
            this.documents = null;
        }

        private void OnDocumentOpened(object sender, DocumentEventArgs documentEventArgs)
        {
            // These forwarders take no lock, and subscribers receive this table as the sender
            // instead of the source.
            this.DocumentOpened?.Invoke(this, documentEventArgs);
        }

        private void OnDocumentClosed(object sender, DocumentEventArgs documentEventArgs)
        {
            this.DocumentClosed?.Invoke(this, documentEventArgs);
        }

        private void EnsureCollectionIsInitialized()
        {
            // Callers hold the upgradeable reader lock, so the writer lock is taken only when a
            // rebuild is actually needed.
            if (this.documents == null)
            {
                this.InitializeCollection();
            }
        }

        [Writer]
        private void InitializeCollection()
        {
            var originalDocuments = this.source.GetDocuments();
            // The dictionary is sized to the source's document count, so filling it does not grow
            // it.
            this.documents = new AdvisableDictionary<string, DocumentInfo>(originalDocuments.Count);

            foreach (var document in originalDocuments)
            {
                this.documents.Add(document.FileName, document);
            }
        }

        /// <summary>
        /// Gets all documents in the document table.
        /// </summary>
        /// <returns>Collection of documents in the document table.</returns>
        [UpgradeableReader]
        public ImmutableList<DocumentInfo> GetDocuments()
        {
            this.EnsureCollectionIsInitialized();

            // A snapshot is returned, so callers can enumerate it after the lock is released, even
            // while the cache changes.
            return this.documents.Values.ToImmutableList();
        }

        /// <summary>
        /// Gets information about document located in given path.
        /// </summary>
        /// <param name="filePath">Path to the document.</param>
        /// <returns>Information about document located at the given path or null if such document doesn't exist.</returns>
        [UpgradeableReader]
        public DocumentInfo GetDocumentInfo(string filePath)
        {
            this.EnsureCollectionIsInitialized();

            DocumentInfo documentInfo;
            // A path that is not in the cache gives null instead of an exception.
            return !this.documents.TryGetValue(filePath, out documentInfo) ? null : documentInfo;
        }

        public void Dispose()
        {
            this.source?.Dispose();
        }
    }
}
