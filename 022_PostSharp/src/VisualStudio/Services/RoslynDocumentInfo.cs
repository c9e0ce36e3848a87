/*
 * Immutable value object that pairs a Roslyn document with its active PostSharp project, related
 * projects, solution and language, all fixed once the constructor runs.
 */
using System.Collections.Immutable;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services
{
    [Immutable]
    public sealed class RoslynDocumentInfo
    {
        public Microsoft.CodeAnalysis.Document RoslynDocument { get; }

        public PsProjectInfo ActiveProject { get; }
        /// <summary>
        /// [Reference] marks this list as a reference rather than a child of this object, so the
        /// immutability model does not take ownership of it.
        /// </summary>
        [Reference]
        public ImmutableList<PsProjectInfo> RelatedProjects { get; }
        public PsSolutionInfo Solution { get; }

        public string Language { get; }
        
        /// <summary>
        /// Every argument carries [Required], so the constructor rejects null arguments and all
        /// properties stay non-null.
        /// </summary>
        public RoslynDocumentInfo(
            [Required] Microsoft.CodeAnalysis.Document roslynDocument,
            [Required] PsProjectInfo activeProject,
            [Required] ImmutableList<PsProjectInfo> relatedProjects,
            [Required] PsSolutionInfo solution,
            [Required] string language)
        {
            this.RoslynDocument = roslynDocument;
            this.ActiveProject = activeProject;
            this.RelatedProjects = relatedProjects;
            this.Solution = solution;
            this.Language = language;
        }
    }
}
