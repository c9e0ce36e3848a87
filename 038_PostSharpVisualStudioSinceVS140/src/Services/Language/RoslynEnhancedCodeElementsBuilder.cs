/*
 * Turns Roslyn file line spans into editor text buffer ranges and records enhanced code elements
 * through the inherited builder methods. Each public overload supplies the active project and
 * aspect reference finder held by this instance, so callers pass only a span and names. Hidden
 * elements also name their parent declaration.
 */
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language
{
    internal class RoslynEnhancedCodeElementsBuilder : EnhancedCodeElementsBuilder
    {
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableDictionary<string, EnhancedCodeElement> enhancedCodeElements;
        private string activeProject;
        [Reference]
        private readonly IFindAspectReferences aspectReferencesFinder;

        public void AddElement(Microsoft.CodeAnalysis.FileLinePositionSpan elementSpan, string declarationInfoFullName)
        {
            // Semantic, display name and declaration info are passed as null, so only the full
            // name and range describe the element.
            this.AddElement(declarationInfoFullName, null, null, ToTextBufferRange(elementSpan), false, this.activeProject, this.aspectReferencesFinder, (DeclarationInfo) null);
        }

        public void AddElement(Microsoft.CodeAnalysis.FileLinePositionSpan elementSpan, string declarationInfoFullName, string displayName, string semantic)
        {
            this.AddElement(declarationInfoFullName, semantic, displayName, ToTextBufferRange(elementSpan), false, this.activeProject, this.aspectReferencesFinder, (DeclarationInfo) null);
        }

        public void AddHiddenElement(Microsoft.CodeAnalysis.FileLinePositionSpan elementSpan, string declarationInfoFullName,
                                     string parentDeclarationInfoFullName, string displayName, string semantic)
        {
            // The base method takes the semantic before the display name, the reverse of this
            // method's parameter order.
            this.AddHiddenElement(declarationInfoFullName, parentDeclarationInfoFullName, ToTextBufferRange(elementSpan), semantic, displayName, this.activeProject, this.aspectReferencesFinder);
        }

        private TextBufferRange ToTextBufferRange(Microsoft.CodeAnalysis.FileLinePositionSpan span)
        {
            return new TextBufferRange(span.StartLinePosition.Line + 1, span.StartLinePosition.Character + 1, span.EndLinePosition.Character + 1);
        }
    }
}
