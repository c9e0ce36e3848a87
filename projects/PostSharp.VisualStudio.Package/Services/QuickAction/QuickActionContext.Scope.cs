using PostSharp.Extensibility;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    // The constructors that set the context's project and solution, which no piece of the class holds (its
    // declaration constructor sets only the element, its kind and the cache): a declaration in a project, and the
    // project- and solution-wide contexts that the Solution Explorer commands create, whose actions apply to the
    // assembly (so the rules of assembly targets answer them).
    public abstract partial class QuickActionContext
    {
        protected QuickActionContext( MulticastTargets declarationKind, ICodeElement codeElement, PsProjectInfo project, QuickActionEvaluationCache cache )
            : this( declarationKind, codeElement, cache )
        {
            this.Project = project;
            this.Solution = project?.Solution;
        }

        protected QuickActionContext( PsProjectInfo project )
            : this()
        {
            this.ContextKind = QuickActionContextKind.Project;
            this.DeclarationKind = MulticastTargets.Assembly;
            this.Project = project;
            this.Solution = project.Solution;
        }

        protected QuickActionContext( PsSolutionInfo solution )
            : this()
        {
            this.ContextKind = QuickActionContextKind.Solution;
            this.DeclarationKind = MulticastTargets.Assembly;
            this.Solution = solution;
        }
    }
}
