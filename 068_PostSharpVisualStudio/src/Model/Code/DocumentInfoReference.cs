/*
 * Attaches one holder per text buffer that points at a DocumentInfo and announces each change
 * through the Resolved event.
 */
using System;
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Model.Code
{
  public class DocumentInfoReference
    {
        private DocumentInfo documentInfo;

        private DocumentInfoReference(DocumentInfo documentInfo)
        {
            DocumentInfo = documentInfo;
        }

        public DocumentInfo DocumentInfo
        {
            get { return documentInfo; }
            set
            {
                documentInfo = value;
                // Fires on every assignment, including null or an unchanged value; the
                // constructor's assignment also runs this, but no handler can be attached at that
                // point.
                Resolved?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Event raised when the resolved <see cref="DocumentInfo"/> has changed.
        /// </summary>
        public event EventHandler Resolved;

        public static DocumentInfoReference Get([Required] ITextBuffer buffer, DocumentInfo documentInfo = null)
        {
            // The documentInfo argument only seeds a newly created holder; if the buffer already
            // has one, that same holder is returned and the argument is ignored.
            return (DocumentInfoReference)buffer.Properties.GetOrCreateSingletonProperty(
                typeof(DocumentInfoReference), () => new DocumentInfoReference(documentInfo));
        }
    }
}
