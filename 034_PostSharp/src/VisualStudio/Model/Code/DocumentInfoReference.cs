/*
 * Attaches a single mutable holder of document info to each text buffer, and raises Resolved
 * whenever the document info is assigned.
 */
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Contracts;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Model.ProjectSystem;
using System;

namespace PostSharp.VisualStudio.Model.Code
{
  public class DocumentInfoReference
  {
    private PsDocumentInfo documentInfo;

    private DocumentInfoReference(PsDocumentInfo documentInfo)
    {
      this.DocumentInfo = documentInfo;
    }

    public PsDocumentInfo DocumentInfo
    {
      get => this.documentInfo;
      // Fires on every assignment, including null; the constructor's assignment runs before any
      // handler can subscribe.
      set { this.documentInfo = value; this.Resolved?.Invoke(this, EventArgs.Empty); }
    }

    public event EventHandler Resolved;

    public static DocumentInfoReference Get([Required] ITextBuffer buffer, PsDocumentInfo documentInfo = null)
    {
      if (buffer.Properties == null)
      {
        throw new AssertionFailedException($"{nameof(buffer)}.{nameof(buffer.Properties)} is null");
      }

      // The holder is created once per buffer: documentInfo is used only on that first call, and
      // later calls return the existing holder unchanged.
      return buffer.Properties.GetOrCreateSingletonProperty( typeof(DocumentInfoReference), () => new DocumentInfoReference(documentInfo) );
    }
  }
}
