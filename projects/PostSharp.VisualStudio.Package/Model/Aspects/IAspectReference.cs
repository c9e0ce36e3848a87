using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
    /// <summary>
    /// What the symbol file says about a declaration: an aspect applied to it (<see cref="AspectTargetInfo"/>), an
    /// advice that transforms it (<see cref="JoinPointInfo"/>) or an annotation (<see cref="AnnotationInfo"/>).
    /// </summary>
    public interface IAspectReference
    {
        DeclarationInfo TargetDeclaration { get; }

        /// <summary>The aspect, advice or annotation class.</summary>
        DeclarationInfo AdviceDeclaration { get; }

        /// <summary><c>false</c> for an annotation, which does not change the code.</summary>
        bool IsTransformation { get; }

        string Semantic { get; }
    }

    /// <summary>
    /// Finds the aspect references of a declaration, by project and full name.
    /// </summary>
    public interface IFindAspectReferences
    {
        System.Collections.Generic.IList<IAspectReference> FindAspectReferences( PostSharp.VisualStudio.Model.ProjectSystem.PsProjectTargetId projectId, string targetFullName );
    }

    /// <summary>
    /// Where an aspect instance is defined: a declaration, or a place in a file.
    /// </summary>
    public interface ICodeLocation
    {
    }
}
