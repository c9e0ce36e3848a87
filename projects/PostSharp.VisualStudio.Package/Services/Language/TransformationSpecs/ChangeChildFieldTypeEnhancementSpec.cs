using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Language.TransformationSpecs
{
    /// <summary>
    /// Asks the language adapter for the rewriter that changes the collection type of a [Child] field or property to
    /// the advisable collection of the model library. Declared in no part: written from its callers (the child-field
    /// quick action and the language adapters) and its rewriters, which read only the code element.
    /// </summary>
    [Immutable]
    internal class ChangeChildFieldTypeEnhancementSpec : ICodeEnhancementSpec
    {
        public ChangeChildFieldTypeEnhancementSpec( ICodeElement codeElement )
        {
            this.CodeElement = codeElement;
        }

        [Reference]
        public ICodeElement CodeElement { get; }
    }
}
