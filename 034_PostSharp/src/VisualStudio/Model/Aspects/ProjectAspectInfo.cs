/*
 * Tracks, per project, the aspect targets and annotations that the project contributed, so they
 * can all be withdrawn together. It also carries line-of-code and type-count figures. Items are
 * added concurrently into ConcurrentBags. Clear drains both bags, unloading each target and
 * removing each annotation from the solution. Unload is Clear with a different trace message.
 */
using System.Collections.Concurrent;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.Patterns.Contracts;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class ProjectAspectInfo
    {
        /// <summary>
        /// Concurrent bags permit adds from multiple threads. Order is not preserved, so targets
        /// are unloaded in no particular order.
        /// </summary>
        readonly ConcurrentBag<AspectTargetInfo> aspectsAppliedByProject = new ConcurrentBag<AspectTargetInfo>();
        readonly ConcurrentBag<AnnotationInfo> predicates = new ConcurrentBag<AnnotationInfo>();

        public ProjectAspectInfo( [Required] PsProjectTargetInfo project )
        {
            this.Project = project;
        }

        public PsProjectTargetInfo Project { get; }

        public AssemblyDeclarationInfo Assembly
        {
            get;
            set;
        }

        public int ManualLinesOfCode { get; set; }

        public int PostSharpLinesOfCode { get; set; }

        public int EnhancedTypesCount { get; set; }

        internal void AddAspectTarget(AspectTargetInfo aspectTargetInfo)
        {
            this.aspectsAppliedByProject.Add(aspectTargetInfo);
        }

        internal void AddAnnotation(AnnotationInfo annotationInfo)
        {
            this.predicates.Add(annotationInfo);
        }

        /// <summary>
        /// Only the assembly and the two bags are reset. ManualLinesOfCode, PostSharpLinesOfCode
        /// and EnhancedTypesCount keep their values.
        /// </summary>
        internal void Clear()
        {
            TraceUtility.TraceInformation("Clearing project {0}.", this.Project.Name);

            // Make sure we clear all aspect instances in this project.
            Assembly = null;


            AspectTargetInfo instance;
            // TryTake removes as it reads, so items are unloaded once each and the bag ends empty.
            // An item added while draining may also be taken in this same pass.
            while ( aspectsAppliedByProject.TryTake( out instance ) )
            {
                instance.Unload();
            }

            AnnotationInfo predicate;

            while (this.predicates.TryTake(out predicate))
            {
                 // Annotations have no Unload of their own, so they are only removed from the
                 // solution.
                 Project.Solution.RemoveAspectReference( predicate);
            }
        }

        internal void Unload()
        {
            TraceUtility.TraceInformation("Unloading project {0}.", this.Project.Name);
            Clear();
        }
    }
}
