/*
 * Holds solution-wide model state: projects, project targets (also indexed by Roslyn id), aspects,
 * advices and an index of aspect references. AddAspectReference and RemoveAspectReference maintain
 * that index, keyed by project target id and declaration full name. A bucket is created on the
 * first add to a key and dropped when it empties. FindAspectReferences reads the index to serve
 * IFindAspectReferences. Reset clears every collection and the index; Dispose marks Projects
 * complete and clears only projects and targets.
 */
using EnvDTE;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Common.Utils;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
    public class PsSolutionInfo : IFindAspectReferences, IDisposable
    {
        /// <summary>
        /// Random per instance; used only to tell solution instances apart in ToString output.
        /// </summary>
        private readonly Guid guid = Guid.NewGuid();
        /// <summary>
        /// Each value groups the references to one declaration within one project target; the
        /// concurrent map lets adds and removes share it.
        /// </summary>
        private readonly ConcurrentDictionary<AspectReferenceKey, AspectReferenceCollection> aspectReferences = new ConcurrentDictionary<AspectReferenceKey, AspectReferenceCollection>();

        public Solution DteSolution { get; }
        public ProjectInfoCollection Projects { get; } = new ProjectInfoCollection();
        public ProjectTargetInfoCollection ProjectTargets { get; } = new ProjectTargetInfoCollection();
        public AspectInfoCollection Aspects { get; } = new AspectInfoCollection();
        public AdviceInfoCollection Advices { get; } = new AdviceInfoCollection();
        public ProjectTargetInfoByRoslynIdCollection ProjectTargetsByRoslynId { get; } = new ProjectTargetInfoByRoslynIdCollection();

        public PsSolutionInfo(Solution dteSolution)
        {
            this.DteSolution = dteSolution;
        }

        public void Reset()
        {
            Advices.Clear();
            Aspects.Clear();
            Projects.Clear();
            ProjectTargets.Clear();
            ProjectTargetsByRoslynId.Clear();
            aspectReferences.Clear();
        }

        internal void AddAspectReference(IAspectReference aspectReference)
        {
            // References without a project id or with an empty name are not indexed, so
            // FindAspectReferences can never return them.
            var projectId = aspectReference.TargetDeclaration.Assembly.ProjectId;
            var name = aspectReference.TargetDeclaration.FullName;
            if (projectId.IsNull || string.IsNullOrEmpty(name))
            {
                return;
            }

            // GetOrAdd creates an empty bucket on the first reference to a key.
            this.aspectReferences.GetOrAdd(new AspectReferenceKey(projectId, name), _ => new AspectReferenceCollection()).Add(aspectReference);
        }

        internal void RemoveAspectReference(IAspectReference aspectReference)
        {
            var projectId = aspectReference.TargetDeclaration.Assembly.ProjectId;
            var name = aspectReference.TargetDeclaration.FullName;
            if (projectId.IsNull || string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var key = new AspectReferenceKey(projectId, name);
            if (this.aspectReferences.TryGetValue(key, out var collection))
            {
                collection.Remove(aspectReference);
                // Dropping an emptied bucket keeps keys from piling up; TryRemove just returns
                // false if the key is already gone.
                if (collection.Count == 0)
                {
                    this.aspectReferences.TryRemove(key, out collection);
                }
            }
        }

        public IList<IAspectReference> FindAspectReferences(PsProjectTargetId projectId, string targetFullName)
        {
            AspectReferenceCollection referenceCollection = null;
            if (!string.IsNullOrWhiteSpace(targetFullName))
            {
                var key = new AspectReferenceKey(projectId, targetFullName);
                this.aspectReferences.TryGetValue(key, out referenceCollection);
            }

            // The cast lets ?? fall back to an empty array when the name was blank or no key
            // matched; otherwise the stored bucket itself is returned.
            return (IList<IAspectReference>) referenceCollection ?? Array.Empty<IAspectReference>();
        }

        /// <summary>
        /// Equality pairs the target id's own equality with an ordinal, case-sensitive comparison
        /// of the declaration name.
        /// </summary>
        private struct AspectReferenceKey : IEquatable<AspectReferenceKey>
        {
            private readonly PsProjectTargetId projectId;
            private readonly string declarationFullName;

            public AspectReferenceKey([Required]PsProjectTargetId projectId, [Required]string declarationFullName)
            {
                this.projectId = projectId;
                this.declarationFullName = declarationFullName;
            }

            public override bool Equals(object obj)
            {
                if (obj is AspectReferenceKey other)
                {
                    return this.Equals(other);
                }

                return false;
            }

            public bool Equals(AspectReferenceKey other)
            {
                return this.projectId == other.projectId && this.declarationFullName == other.declarationFullName;
            }

            public override int GetHashCode()
            {
                return HashCodeHelper.Combine(this.projectId, this.declarationFullName);
            }

            public override string ToString()
            {
                return $"{this.declarationFullName}@{this.projectId}";
            }
        }

        public override string ToString()
        {
            return "SolutionInfo: " + this.guid.ToString();
        }

        public void Dispose()
        {
            // Projects is marked complete before it is cleared; unlike Reset, Dispose leaves
            // Aspects, Advices and the aspect reference index untouched.
            this.Projects.CompleteAdding();
            this.Projects.Clear();
            this.ProjectTargets.Clear();
            this.ProjectTargetsByRoslynId.Clear();
        }
    }
}
