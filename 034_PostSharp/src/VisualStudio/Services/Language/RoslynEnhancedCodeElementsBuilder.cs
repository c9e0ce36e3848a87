/*
 * Turns Roslyn's zero-based FileLinePositionSpan locations into one-based TextBufferRange values.
 * It then forwards them to the base builder's AddElement and AddHiddenElement overloads, adding
 * the stored active project and aspect-reference finder to each call.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services.Language
{
    [Freezable]
    internal partial class RoslynEnhancedCodeElementsBuilder : EnhancedCodeElementsBuilder
    {
        private readonly PsProjectTargetId activeProject;

        [Reference]
        private readonly IFindAspectReferences aspectReferencesFinder;

        public void AddElement(FileLinePositionSpan elementSpan, string declarationInfoFullName)
        {
            // This overload passes null for both the semantic and the display name. The richer
            // overload below passes them through.
            this.AddElement(declarationInfoFullName, null, null, this.ToTextBufferRange(elementSpan),
                false, this.activeProject, this.aspectReferencesFinder, null);
        }

        public void AddElement(FileLinePositionSpan elementSpan, string declarationInfoFullName,
            string displayName, string semantic)
        {
            this.AddElement(declarationInfoFullName, semantic, displayName, this.ToTextBufferRange(elementSpan), false,
                this.activeProject, this.aspectReferencesFinder, null);
        }

        public void AddHiddenElement(FileLinePositionSpan elementSpan, string declarationInfoFullName,
            string parentDeclarationInfoFullName, string displayName, string semantic)
        {
            this.AddHiddenElement(declarationInfoFullName, parentDeclarationInfoFullName, this.ToTextBufferRange(elementSpan), semantic, displayName, this.activeProject, this.aspectReferencesFinder);
        }

        private TextBufferRange ToTextBufferRange(FileLinePositionSpan span)
        {
            // Roslyn line and character positions are zero-based, so each gets +1. Only the start
            // line is carried, so a span from (4,2) to (4,9) becomes TextBufferRange(5, 3, 10).
            return new TextBufferRange(span.StartLinePosition.Line + 1, span.StartLinePosition.Character + 1,
                span.EndLinePosition.Character + 1);
        }
    }
}
