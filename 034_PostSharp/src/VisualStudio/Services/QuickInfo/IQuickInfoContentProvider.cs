/*
 * Builds quick info content for an enhanced code element as a list of objects, given an action
 * that dismisses the session and a flag for adding a logo.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.QuickInfo;

public interface IQuickInfoContentProvider : IAsyncInitializedService
{
    Task<IList<object>> GetQuickInfoContentAsync(
        EnhancedCodeElement enhancedCodeElement,
        Action dismissSessionAction,
        bool addLogo,
        CancellationToken cancellationToken);
}
