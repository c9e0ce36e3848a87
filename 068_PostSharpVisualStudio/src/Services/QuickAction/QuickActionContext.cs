/*
 * Describes where a quick action applies: on one code declaration, on a project, or on a whole
 * solution. Each of the three protected constructors fills only the fields for its kind and sets
 * ContextKind to match. Fields that a constructor does not set stay null, apart from the two
 * project lists, which start empty. Equality and hashing use only the declaration kind, the
 * context kind and the code element's full name.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.ErrorReporting;
using System;
using System.Collections.Immutable;
using ThreadHelper = Microsoft.VisualStudio.Shell.ThreadHelper;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Immutable]
    public abstract partial class QuickActionContext : IEquatable<QuickActionContext>
    {
        [Reference] 
        public ICodeElement CodeElement { get; }

        public QuickActionContextKind ContextKind { get; }

        /// <summary>
        /// Only project contexts can fill TargetProjects, so declaration and solution contexts
        /// always report false.
        /// </summary>
        public bool IsSharedProject => TargetProjects.Count > 1;
        
        [Reference]
        public IVsHierarchy Hierarchy { get; }

        [Reference]
        public Solution Solution { get; }

        public MulticastTargets DeclarationKind { get; }

        [Reference]
        public ImmutableList<Project> TargetProjects { get; }

        [Reference]
        internal ImmutableList<QuickActionContextProjectInfo> TargetProjectInfos { get; }

        [Reference]
        public QuickActionEvaluationCache Cache { get; }

        /// <summary>
        /// In a declaration context, Hierarchy and Solution stay null and both project lists stay
        /// empty.
        /// </summary>
        protected QuickActionContext(
            MulticastTargets declarationKind,
            [Required] ICodeElement codeElement,
            QuickActionEvaluationCache cache)
        {
            this.TargetProjects = ImmutableList<Project>.Empty;
            this.TargetProjectInfos = ImmutableList<QuickActionContextProjectInfo>.Empty;
            this.Cache = cache;
            this.CodeElement = codeElement;
            this.DeclarationKind = declarationKind;
            this.ContextKind = QuickActionContextKind.Declaration;
        }

        /// <summary>
        /// The project lists and hierarchy come from projectInfo, and DeclarationKind is fixed to
        /// Class.
        /// </summary>
        protected QuickActionContext([Required] ProjectInfo projectInfo)
        {
            this.TargetProjects = ImmutableList<Project>.Empty;
            this.TargetProjectInfos = ImmutableList<QuickActionContextProjectInfo>.Empty;
            this.Hierarchy = projectInfo.VsHierarchy;
            this.Solution = projectInfo.Solution;
            this.TargetProjects = projectInfo.TargetProjects;
            this.TargetProjectInfos = projectInfo.TargetProjectInfos;
            this.ContextKind = QuickActionContextKind.Project;
            this.DeclarationKind = MulticastTargets.Class;
        }

        /// <summary>
        /// In a solution context, CodeElement and Hierarchy stay null and both project lists stay
        /// empty.
        /// </summary>
        protected QuickActionContext([Required] Solution solution)
        {
            this.TargetProjects = ImmutableList<Project>.Empty;
            this.TargetProjectInfos = ImmutableList<QuickActionContextProjectInfo>.Empty;
            this.Solution = solution;
            this.ContextKind = QuickActionContextKind.Solution;
            this.DeclarationKind = MulticastTargets.Class;
        }

        // Only compares element names, to make find in documents.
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

            // Project and solution contexts have no code element, so they compare unequal to every
            // context, including themselves.
            if (this.CodeElement == null || other.CodeElement == null)
            {
                return false;
            }

            // The comparison is ordinal, so names that differ only in letter case are not equal.
            return this.CodeElement.FullName.Equals(other.CodeElement.FullName, StringComparison.Ordinal);
        }
        
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // The `as` cast yields null for any object that is not a QuickActionContext, so such
            // objects are unequal.
            QuickActionContext o2 = obj as QuickActionContext;

            if (o2 == null)
            {
                return false;
            }

            return this.Equals(o2);
        }

        public override int GetHashCode()
        {
            // This follows the usual 17/23 combining pattern over the same fields that Equals
            // checks. For example, 17*23 = 391 before the declaration kind's hash is added.
            int hashCode = 17;

            hashCode = hashCode * 23 + this.DeclarationKind.GetHashCode();
            hashCode = hashCode * 23 + this.ContextKind.GetHashCode();
            // A context without a code element hashes on its two kinds alone.
            if (this.CodeElement != null)
            {
                hashCode = hashCode * 23 + this.CodeElement.FullName.GetHashCode();
            }

            return hashCode;
        }
    }
}
