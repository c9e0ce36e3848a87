/*
 * Attaches one DocumentInfoReference to each text buffer and tells listeners, through Resolved,
 * when its DocumentInfo is set.
 */
using System;
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.Model.Code
{
    public class DocumentInfoReference
    {
        private DocumentInfo documentInfo;

        private DocumentInfoReference( DocumentInfo documentInfo )
        {
            this.DocumentInfo = documentInfo;
        }

        public DocumentInfo DocumentInfo
        {
            get { return this.documentInfo; }
            // Raises Resolved on every assignment, even a null or unchanged value. The
            // constructor's assignment fires nothing because no handler can exist yet.
            set
            {
                this.documentInfo = value;
                if ( this.Resolved != null )
                    Resolved( this, EventArgs.Empty );
            }
        }

        public event EventHandler Resolved;

        public static DocumentInfoReference Get(
            [Required] ITextBuffer buffer,
            DocumentInfo documentInfo = null
        )
        {
            // The singleton is keyed by this type in the buffer's property bag, so documentInfo is
            // used only on the first call for a buffer. Later calls return the existing instance
            // and ignore it.
            return buffer.Properties.GetOrCreateSingletonProperty(
                typeof ( DocumentInfoReference ),
                () => new DocumentInfoReference( documentInfo )
            );
        }
    }
}
