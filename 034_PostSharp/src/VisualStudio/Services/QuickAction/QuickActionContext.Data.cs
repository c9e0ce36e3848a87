/*
 * Holds the immutable data of a quick-action context: the code element and its kinds, the project,
 * solution and cache it belongs to, and a lazily resolved context for the declaring type.
 * TargetProjects and HasTargetProject work out which projects an action applies to, replacing a
 * shared project with the projects that import it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Model.Compilation;
using PostSharp.VisualStudio.Model.ProjectSystem;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Immutable]
    public abstract partial class QuickActionContext 
    {
        [Reference]
        private readonly System.Lazy<QuickActionContext> declaringTypeContext;

        protected abstract QuickActionContext GetDeclaringTypeContext();

        [Reference]
        public ICodeElement CodeElement { get; }

        public QuickActionContextKind ContextKind { get; }
        public MulticastTargets DeclarationKind { get; }

        public IEnumerable<PsProjectInfo> TargetProjects
        {
            get
            {
                // A project-level context targets every project in the solution, whatever Project
                // holds.
                if (this.ContextKind == QuickActionContextKind.Project)
                {
                    foreach (var project in this.Solution.Projects)
                    {
                        yield return project;
                    }
                }
                else
                {
                    // For a shared project, the projects that import it are the targets; if there
                    // are none, nothing is yielded.
                    if (this.Project.IsShared)
                    {
                        foreach (var project in this.Project.ImportingProjects)
                        {
                            yield return project;
                        }
                    }
                    else
                    {
                        yield return this.Project;
                    }
                }
            }
        }

        /// <summary>
        /// Matches TargetProjects outside the project-kind case: false for a null Project or for a
        /// shared project with no importers.
        /// </summary>
        public bool HasTargetProject => this.Project != null && (!this.Project.IsShared || this.Project.ImportingProjects.Length > 0);

        [Reference]
        public PsProjectInfo Project { get; }

        [Reference]
        public PsSolutionInfo Solution { get; }

        [Reference]
        public QuickActionEvaluationCache Cache { get; }

        public QuickActionContext DeclaringTypeContext
        {
            get
            {
                // Lazy computes the value on first access and returns the same value afterwards.
                return this.declaringTypeContext.Value;
            }
        }
    }
}
