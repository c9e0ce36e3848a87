/*
 * Gathers code elements from the active project that have aspect references, keyed by declaration
 * name plus optional semantic. Callers add spans through the public AddElement overloads; each
 * call asks the aspect reference finder and stores at most one element per key. Build then returns
 * the stored values.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    [ThreadAffine]
    [Aggregatable]
    internal class EnhancedCodeElementsBuilder
    {
        private string activeProject;

        /// <summary>
        /// The dictionary owns its elements as composition children.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Composition)]
        private readonly AdvisableDictionary<string, EnhancedCodeElement> enhancedCodeElements =
            new AdvisableDictionary<string, EnhancedCodeElement>();

        [Reference] private readonly IFindAspectReferences aspectReferencesFinder;

        public EnhancedCodeElementsBuilder(IFindAspectReferences aspectReferencesFinder, string activeProject)
        {
            this.activeProject = activeProject;
            this.aspectReferencesFinder = aspectReferencesFinder;
        }

        public ICollection<EnhancedCodeElement> Build()
        {
            return this.enhancedCodeElements.Values;
        }

        public void AddElement(FileLinePositionSpan elementSpan, string declarationInfoFullName)
        {
            this.AddElement(elementSpan, declarationInfoFullName, null, null, false);
        }

        public void AddElement(FileLinePositionSpan elementSpan, string declarationInfoFullName, string displayName, string semantic)
        {
            this.AddElement(elementSpan, declarationInfoFullName, displayName, semantic, false);
        }

        /// <summary>
        /// Both public overloads pass createEmpty as false, so an element is stored only when a
        /// kept reference has a target declaration.
        /// </summary>
        private void AddElement(FileLinePositionSpan elementSpan, string declarationInfoFullName, string displayName, string semantic, bool createEmpty)
        {
            EnhancedCodeElement enhancedCodeElement;
            // For example, name "N.C.M" with semantic "Get" gives key "N.C.MGet". A null or empty
            // semantic leaves the key as just "N.C.M".
            string key = declarationInfoFullName + (string.IsNullOrEmpty(semantic) ? string.Empty : semantic);
            // An existing key returns before the finder is queried, so the first span added for a
            // key wins.
            if (this.enhancedCodeElements.TryGetValue(key, out enhancedCodeElement))
            {
                return;
            }

            var references = this.aspectReferencesFinder.FindAspectReferences(this.activeProject,
                declarationInfoFullName);
            if (references == null || references.Any() == false)
            {
                return;
            }

            // Roslyn positions are zero-based, so each gets one added. The range keeps only the
            // start line, with the end column taken from the end position.
            var lineStart = elementSpan.StartLinePosition.Line + 1;
            var columnStart = elementSpan.StartLinePosition.Character + 1;
            var columnEnd = elementSpan.EndLinePosition.Character + 1;

            var range = new TextBufferRange(lineStart, columnStart, columnEnd);

            // With a semantic, only references with that semantic or with no semantic are kept.
            // Without one, all references are kept.
            var semanticReferences =
               (string.IsNullOrEmpty(semantic)? references : references.Where(
                    reference => reference.Semantic == semantic || reference.Semantic == null))
                    .ToList();

            var firstAspect = semanticReferences.Any() ? semanticReferences[0].TargetDeclaration : null;
            if (firstAspect == null && !createEmpty)
            {
                return;
            }

            this.enhancedCodeElements.Add(key, new EnhancedCodeElement(firstAspect, range, declarationInfoFullName, displayName, semanticReferences));
        }
    }
}
