/*
 * Quick action instance that reports whether preview is supported and returns its code rewriters,
 * a list whose type fits ILanguageService.ApplyCodeRewritesAsync.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.Services.QuickAction;

public interface IPreviewableQuickActionInstance : IQuickActionInstance, IQuickActionProperties
{
    ValueTask<bool> IsPreviewSupportedAsync(CancellationToken cancellationToken);

    ValueTask<IReadOnlyList<ICodeEnhancer>> GetCodeRewritersAsync(CancellationToken cancellationToken);
}
