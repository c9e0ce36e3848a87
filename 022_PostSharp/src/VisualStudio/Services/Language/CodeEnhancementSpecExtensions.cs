/*
 * Adds an extension that gets a code enhancer for a spec by asking the language adapter of the
 * spec's code element to build the rewriter.
 */
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Services.Language
{
    internal static class CodeEnhancementSpecExtensions
    {
        public static async ValueTask<ICodeEnhancer> CreateRewriterAsync(
            [Required] this ICodeEnhancementSpec spec,
            CancellationToken cancellationToken )
        {
            // Without a code element there is no adapter to ask, so the call fails early with a
            // clear message.
            if ( spec.CodeElement == null )
            {
                throw new System.InvalidOperationException( "Cannot use this method when spec.CodeElement is null." );
            }

            return await spec.CodeElement.LanguageAdapter.GetRewriterAsync( spec, cancellationToken );
        }
    }
}
