namespace PostSharp.VisualStudio.Services.QuickAction
{
    using System;
    using System.Collections.Immutable;
    using EnvDTE;
    using Microsoft.VisualStudio.Shell.Interop;
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Contracts;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Services.TargetFramework.TargetFrameworks;
    using PostSharp.VisualStudio.Utils;

    /// <summary>
    /// Represents the context of quick actions.
    /// </summary>
    [Immutable]
    public abstract class QuickActionContext : IEquatable<QuickActionContext>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QuickActionContext"/> class for a declaration kind.
        /// </summary>
        /// <param name="declarationKind">The declaration kind.</param>
        protected QuickActionContext(MulticastTargets declarationKind)
        {
            this.DeclarationKind = declarationKind;
            this.ContextKind = QuickActionContextKind.Declaration;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuickActionContext"/> class for a project.
        /// </summary>
        /// <param name="hierarchy">The project hierarchy.</param>
        protected QuickActionContext([Required] IVsHierarchy hierarchy)
        {
            this.ContextKind = QuickActionContextKind.Project;
            this.DeclarationKind = MulticastTargets.Assembly;

            if (hierarchy != null)
            {
                this.Hierarchy = hierarchy;
                var project = DteHelpers.ToDteProject(hierarchy);
                if (project?.DTE?.Solution != null)
                {
                    this.Solution = project.DTE.Solution;
                    this.TargetProjects = DteHelpers.ToDteProjects(DteHelpers.GetImportingProjects(hierarchy)).ToImmutableList<Project>();
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuickActionContext"/> class for a solution.
        /// </summary>
        /// <param name="solution">The solution.</param>
        protected QuickActionContext([Required] Solution solution)
        {
            this.Solution = solution;
            this.ContextKind = QuickActionContextKind.Solution;
            this.DeclarationKind = MulticastTargets.Assembly;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuickActionContext"/> class for a code element.
        /// </summary>
        /// <param name="hierarchy">The project hierarchy.</param>
        /// <param name="codeElement">The code element.</param>
        /// <param name="targetProjects">The target projects.</param>
        /// <param name="dteSolution">The solution.</param>
        /// <param name="cache">The evaluation cache.</param>
        protected QuickActionContext(
            [Required] IVsHierarchy hierarchy,
            [Required] ICodeElement codeElement,
            [Required] ImmutableList<Project> targetProjects,
            [Required] Solution dteSolution,
            QuickActionEvaluationCache cache)
        {
            this.ContextKind = QuickActionContextKind.Declaration;
            this.DeclarationKind = codeElement.DeclarationKind;
            this.Hierarchy = hierarchy;
            this.CodeElement = codeElement;
            this.Solution = dteSolution;
            this.TargetProjects = targetProjects;
            this.Cache = cache;
        }

        /// <summary>
        /// Gets the code element.
        /// </summary>
        [Reference]
        public ICodeElement CodeElement { get; }

        /// <summary>
        /// Gets the context kind.
        /// </summary>
        public QuickActionContextKind ContextKind { get; }

        /// <summary>
        /// Gets a value indicating whether the project is shared.
        /// </summary>
        public bool IsSharedProject => this.TargetProjects.Count > 1;

        /// <summary>
        /// Gets the hierarchy.
        /// </summary>
        [Reference]
        public IVsHierarchy Hierarchy { get; }

        /// <summary>
        /// Gets the solution.
        /// </summary>
        [Reference]
        public Solution Solution { get; }

        /// <summary>
        /// Gets the declaration kind.
        /// </summary>
        public MulticastTargets DeclarationKind { get; }

        /// <summary>
        /// Gets the target projects.
        /// </summary>
        [Child]
        public ImmutableList<Project> TargetProjects { get; } = ImmutableList<Project>.Empty;

        /// <summary>
        /// Gets the cache.
        /// </summary>
        [Reference]
        public QuickActionEvaluationCache Cache { get; }

        /// <summary>
        /// Indicates whether the this <see cref="QuickActionContext"/> is equal to other one.
        /// </summary>
        /// <param name="other">The other <see cref="QuickActionContext"/>.</param>
        /// <returns>true, if this <see cref="QuickActionContext"/> is equal to other one, otherwise false.</returns>
        public bool Equals(QuickActionContext other)
        {
            if (other == null)
            {
                return false;
            }

            if (this.DeclarationKind != other.DeclarationKind || this.ContextKind != other.ContextKind)
            {
                return false;
            }

            if (this.CodeElement == null || other.CodeElement == null)
            {
                return false;
            }

            return this.CodeElement.FullName.Equals(other.CodeElement.FullName, StringComparison.Ordinal);
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var item = obj as QuickActionContext;
            if (item == null)
            {
                return false;
            }

            return this.Equals(item);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // A prime numbers, 23
            var hash = 17;
            hash = (hash * 23) + this.DeclarationKind.GetHashCode();
            hash = (hash * 23) + this.ContextKind.GetHashCode();
            if (this.CodeElement != null)
            {
                hash = (hash * 23) + this.CodeElement.FullName.GetHashCode();
            }

            return hash;
        }

        internal QuickActionContextProjectInfo GetProjectInfo(Project project)
        {
            return this.Cache != null
                ? this.Cache.GetOrAddProjectInfo(project, () => this.CreateProjectInfo(project))
                : this.CreateProjectInfo(project);
        }

        private QuickActionContextProjectInfo CreateProjectInfo(Project project)
        {
            var libraryCompatibilitySet = FrameworkVersionUtils.GetTargetFramework(project);
            if (libraryCompatibilitySet == null)
            {
                return null;
            }

            return new QuickActionContextProjectInfo(DteHelpers.IsUwp(project), libraryCompatibilitySet);
        }
    }
}
