/*
 * Event arguments that hand a read-only list of project documents to event handlers, marked
 * immutable so an instance doesn't change after construction.
 */
using System;
using System.Collections.Generic;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;
#pragma warning disable

namespace PostSharp.VisualStudio.View
{
    [Immutable]
    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs( IReadOnlyList<PsDocumentInfo> documents )
        {
            // Stores the caller's list as given, with no copy and no null check.
            this.Documents = documents;
        }

        /// <summary>
        /// The documents.
        /// </summary>
        [Reference]
        public IReadOnlyList<PsDocumentInfo> Documents { get; }
    }
}
