/*
 * Produces a document's enhanced code elements asynchronously; Changed carries no data, so a
 * listener needing the new elements calls GetEnhancedCodeElementsAsync again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Language;

public interface ICodeParsingService : IAsyncInitializedService
{
    Task<ICollection<EnhancedCodeElement>> GetEnhancedCodeElementsAsync(
        PsDocumentInfo document,
        CancellationToken cancellationToken);

    event EventHandler? Changed;
}
