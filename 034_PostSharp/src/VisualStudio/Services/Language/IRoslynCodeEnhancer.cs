/*
 * Roslyn rewriter: Solution is immutable, so RewriteAsync returns a new Solution instead of
 * editing its input, and callers must handle null.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Services.Language;

internal interface IRoslynCodeEnhancer : ICodeEnhancer
{
    ValueTask<Solution?> RewriteAsync(Solution solution, CancellationToken cancellationToken);
}
