using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;

namespace PostSharp.VisualStudio.Services.Language.VisualBasic
{
    // The source form of 034's VisualBasicAddCustomAttributeEnhancer, whose only copy is the weaver's output (left
    // out): its own members, without the [Immutable] implementation the weaver added; its constructor passes the
    // spec on as the woven one does.
    [Immutable]
    internal class VisualBasicAddCustomAttributeEnhancer : RoslynCodeEnhancer<AddCustomAttributeSpec>
    {
        public VisualBasicAddCustomAttributeEnhancer( AddCustomAttributeSpec specification )
            : base( specification, default )
        {
        }

        public override string Title => this.Specification.Caption;

        public override ValueTask<Solution?> RewriteAsync( Solution solution, CancellationToken cancellationToken )
        {
            if ( this.Specification.ProjectName != null )
            {
                return VisualBasicAttributeHelper.AddAssemblyAttributeAsync( solution, this.Specification.GlobalAspectsFilePath, this.Specification.AttributeDescription, cancellationToken );
            }
            else
            {
                return VisualBasicAttributeHelper.AddAttributeAsync( solution, (RoslynCodeElement) this.Specification.CodeElement, this.Specification.AttributeDescription, cancellationToken );
            }
        }
    }
}
