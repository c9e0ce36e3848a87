/*
 * Mirrors a DocumentTableSource into a case-insensitive map from file name to document info and
 * passes the source's open and close notifications on to this table's own listeners.
 * Initialization subscribes to the source's events, then awaits the current list and builds the
 * map from it. While no list is loaded, or after the source invalidates it, the map is null: add
 * and remove events are ignored, and queries return an empty list or null.
 */
using JetBrains.Annotations;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.View
{
    /// <summary>
    /// Provides the list of documents currently opened in the session. The services
    /// is readonly.
    /// </summary>
    [ReaderWriterSynchronized]
    internal partial class DocumentTable : AsyncInitializedObject, IDocumentTable
    {
        /// <summary>
        /// The dictionary is a child of this object, but the document infos in it are only
        /// referenced.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private AdvisableDictionary<string, PsDocumentInfo> documents;

        [Reference]
        private DocumentTableSource source;

        /// <inheritdoc />
        public event EventHandler<DocumentEventArgs> DocumentOpened;

        public event EventHandler<DocumentEventArgs> DocumentClosed;

        protected override async Task InitializeAsync( CancellationToken cancellationToken )
        {
            // Handlers are attached before the list is awaited, so a later invalidation or reload
            // from the source is applied to this table.
            this.source.DocumentAdded += this.OnDocumentAdded;
            this.source.DocumentRemoved += this.OnDocumentRemoved;
            this.source.DocumentCollectionInvalidated += this.OnDocumentsCollectionInvalidated;
            this.source.DocumentCollectionLoaded += this.OnDocumentsCollectionLoaded;
            this.source.DocumentOpened += this.OnDocumentOpened;
            this.source.DocumentClosed += this.OnDocumentClosed;

            var documentsList = await this.source.GetDocumentsAsync();
            this.InitializeCollection( documentsList );
        }

        [Writer]
        private void OnDocumentAdded( object sender, DocumentEventArgs documentEventArgs )
        {
            if ( this.documents != null )
            {
                // The indexer is used instead of Add, so a file name that is already present has
                // its entry replaced rather than throwing.
                this.documents[documentEventArgs.Document.FileName] = documentEventArgs.Document;
            }
        }

        [Writer]
        private void OnDocumentRemoved( object sender, DocumentEventArgs documentEventArgs )
        {
            this.documents?.Remove( documentEventArgs.Document.FileName );
        }

        [Writer]
        private void OnDocumentsCollectionInvalidated( object sender, EventArgs eventArgs )
        {
            // Queries see no documents until DocumentCollectionLoaded supplies a new list.
            this.documents = null;
        }

        private void OnDocumentsCollectionLoaded( object sender, DocumentCollectionEventArgs e )
        {
            this.InitializeCollection( e.Documents );
        }

        private void OnDocumentOpened( object sender, DocumentEventArgs documentEventArgs )
        {
            this.DocumentOpened?.Invoke( this, documentEventArgs );
        }

        private void OnDocumentClosed( object sender, DocumentEventArgs documentEventArgs )
        {
            this.DocumentClosed?.Invoke( this, documentEventArgs );
        }

        [Writer]
        private void InitializeCollection( [CanBeNull] IReadOnlyList<PsDocumentInfo> documentsList )
        {
            // A null list leaves the current map as it was, whether that map is loaded or null.
            if ( documentsList == null )
            {
                Trace.TraceWarning( "No document list retrieved." );
            }
            else
            {
                // Keys ignore case, so "A.cs" and "a.cs" are the same entry.
                this.documents = new AdvisableDictionary<string, PsDocumentInfo>(
                    documentsList.Count,
                    StringComparer.OrdinalIgnoreCase );

                foreach ( var documentInfo in documentsList )
                {
                    // Add throws if two documents in the list have file names that differ only by
                    // case.
                    this.documents.Add( documentInfo.FileName, documentInfo );
                }
            }
        }

        /// <inheritdoc />
        [Reader]
        public ImmutableList<PsDocumentInfo> GetDocuments()
        {
            // The values are copied into an immutable list, so callers can enumerate it after the
            // read lock is released.
            return this.documents?.Values.ToImmutableList() ?? ImmutableList<PsDocumentInfo>.Empty;
        }

        /// <inheritdoc />
        [Reader]
        public PsDocumentInfo GetDocumentInfo( string filePath )
        {
            // The lookup is case-insensitive, and it returns null both for an unknown path and
            // when no list is loaded.
            if ( this.documents != null && this.documents.TryGetValue( filePath, out var documentInfo ) )
            {
                return documentInfo;
            }
            else
            {
                return null;
            }
        }

        protected override void Dispose( bool disposing )
        {
            this.source?.Dispose();
        }
    }
}
