/*
 * Keeps a file-name-keyed dictionary of DocumentInfo that mirrors a DocumentTableSource and passes
 * on its document opened and closed events. The dictionary stays null until the IDE finishes
 * initializing or the source reports a loaded collection; either one rebuilds it from the source's
 * full list. Invalidation sets it back to null. Add and remove events only touch it while it
 * exists. Readers see an empty list or null until it is rebuilt. Methods that change the
 * dictionary are marked Writer and lookups Reader.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.View {
    [ReaderWriterSynchronized]
    [Export(typeof(IDocumentTable))]
    class DocumentTable : IDocumentTable, IPackageExtensionService, IDisposable {
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        AdvisableDictionary<string, DocumentInfo> documents;
        [Reference]
        readonly DocumentTableSource source;

        public event EventHandler<DocumentEventArgs> DocumentOpened;
        public event EventHandler<DocumentEventArgs> DocumentClosed;

        protected DocumentTable(IServiceProvider site, Lazy<ILanguageAdapterFactory> languageAdapterFactory, IQuickActionContextProjectTable projectTable) {
            this.source = new DocumentTableSource(site, languageAdapterFactory, projectTable);
            this.source.DocumentAdded += this.OnDocumentAdded;
            this.source.DocumentRemoved += this.OnDocumentRemoved;
            this.source.DocumentCollectionInvalidated += this.OnDocumentsCollectionInvalidated;
            this.source.DocumentCollectionLoaded += this.OnDocumentsCollectionLoaded;
            this.source.DocumentOpened += this.OnDocumentOpened;
            this.source.DocumentClosed += this.OnDocumentClosed;
        }

        [Writer]
        private void OnDocumentAdded(object sender, DocumentEventArgs documentEventArgs) {
            // Additions that arrive while nothing is loaded are dropped here; the next rebuild
            // reads the full list from the source.
            if (this.documents != null) {
                // The indexer overwrites an entry with the same name instead of throwing.
                this.documents[documentEventArgs.Document.FileName] = documentEventArgs.Document;
            }
        }

        [Writer]
        private void OnDocumentRemoved(object sender, DocumentEventArgs documentEventArgs) {
            this.documents?.Remove(documentEventArgs.Document.FileName);
        }

        [Writer]
        private void OnDocumentsCollectionInvalidated(object sender, EventArgs eventArgs) {
            // Readers get empty results from now until a loaded event rebuilds the dictionary.
            this.documents = null;
        }

        private void OnDocumentsCollectionLoaded(object sender, EventArgs e) {
            this.InitializeCollection();
        }

        private void OnDocumentOpened(object sender, DocumentEventArgs documentEventArgs) {
            this.DocumentOpened?.Invoke(this, documentEventArgs);
        }

        private void OnDocumentClosed(object sender, DocumentEventArgs documentEventArgs) {
            this.DocumentClosed?.Invoke(this, documentEventArgs);
        }

        [Writer]
        private void InitializeCollection() {
            var documents = this.source.GetDocuments();
            // Add throws if the source lists two names that differ only by case.
            this.documents = new AdvisableDictionary<string, DocumentInfo>(documents.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var document in documents) {
                this.documents.Add(document.FileName, document);
            }
        }

        [Reader]
        public ImmutableList<DocumentInfo> GetDocuments() {
            // Returns a snapshot, so later changes to the table do not show in it.
            return this.documents?.Values.ToImmutableList() ?? ImmutableList<DocumentInfo>.Empty;
        }

        [Reader]
        public DocumentInfo GetDocumentInfo(string filePath) {
            DocumentInfo documentInfo = null;
            // Comparing with true turns a null dictionary into false, which gives null.
            return this.documents?.TryGetValue(filePath, out documentInfo) == true
                ? documentInfo
                : null;
        }

        /// <summary>
        /// Builds the first dictionary.
        /// </summary>
        void IPackageExtensionService.OnIdeInitialized() {
            this.InitializeCollection();
        }

        public void Dispose() {
            this.source?.Dispose();
        }
    }
}
