/*
 * Tracks what one project target contributed to the aspect model: the aspect targets it applied,
 * the annotations it declared, its assembly and two line counts. Items arrive through thread-safe
 * bags. Clear drains both bags. It unloads each aspect target, which cascades to the target's join
 * points, instance and aspect. It also removes each annotation from the solution's references.
 */
using System.Collections.Concurrent;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.Settings;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class ProjectAspectInfo
    {
        private readonly ConcurrentBag<AspectTargetInfo> aspectsAppliedByProject;
        private readonly ConcurrentBag<AnnotationInfo> predicates;

        public ProjectAspectInfo([Required] PsProjectTargetInfo project)
        {
            this.aspectsAppliedByProject = new ConcurrentBag<AspectTargetInfo>();
            this.predicates = new ConcurrentBag<AnnotationInfo>();
            this.Project = project;
        }

        public AssemblyDeclarationInfo Assembly { get; set; }

        public PsProjectTargetInfo Project { get; }

        public int ManualLinesOfCode { get; set; }

        public int PostSharpLinesOfCode { get; set; }

        internal void AddAspectTarget(AspectTargetInfo aspectTargetInfo)
        {
            this.aspectsAppliedByProject.Add(aspectTargetInfo);
        }

        internal void AddAnnotation(AnnotationInfo annotationInfo)
        {
            this.predicates.Add(annotationInfo);
        }

        /// <summary>
        /// TryTake removes each item as it is handled, so a later Clear only sees items added
        /// since. The two line counts are left as they are.
        /// </summary>
        internal void Clear()
        {
            TraceUtility.TraceInformation("Clearing project {0}.", this.Project.Name);
            this.Assembly = null;
            AspectTargetInfo aspectTarget;
            while (this.aspectsAppliedByProject.TryTake(out aspectTarget))
            {
                aspectTarget.Unload();
            }
            AnnotationInfo predicate;
            while (this.predicates.TryTake(out predicate))
            {
                this.Project.Solution.RemoveAspectReference(predicate);
            }
        }

        /// <summary>
        /// Apart from the trace message, unloading does the same as clearing.
        /// </summary>
        internal void Unload()
        {
            TraceUtility.TraceInformation("Unloading project {0}.", this.Project.Name);
            this.Clear();
        }
    }
}
