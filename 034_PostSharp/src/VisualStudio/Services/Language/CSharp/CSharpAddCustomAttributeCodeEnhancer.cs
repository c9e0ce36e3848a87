/*
 * Adds a custom attribute as a code enhancement. When the specification names a project, the
 * attribute goes into the global aspects file as an assembly attribute. Otherwise it is attached
 * to the specification's code element.
 */
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{
    [Immutable]
    internal partial class CSharpAddCustomAttributeCodeEnhancer : RoslynCodeEnhancer<AddCustomAttributeSpec> 
    {
        public override string Title => Specification.Caption;

        public override ValueTask<Solution> RewriteAsync(Solution solution, CancellationToken cancellationToken)
        {
            // A non-null project name selects the assembly-level path, even if a code element is
            // also set.
            if (Specification.ProjectName != null)
            {
                return CSharpAttributeHelper.AddAssemblyAttributeAsync(solution, Specification.GlobalAspectsFilePath, Specification.AttributeDescription, cancellationToken);
            }
            else
            {
                // The cast throws if the code element is not a RoslynCodeElement.
                var codeElement = (RoslynCodeElement)Specification.CodeElement;
                return CSharpAttributeHelper.AddAttributeAsync(solution, codeElement, Specification.AttributeDescription, cancellationToken);
            }
        }
    }
}
