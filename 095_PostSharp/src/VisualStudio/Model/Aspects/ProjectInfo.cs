/*
 * Tracks per-project results: the aspect targets and annotations added for the project, its
 * assembly declaration and line counts; projects are keyed by name. Clear drains both bags,
 * unloading each target and removing each annotation from the solution. Unload clears the project,
 * then removes it from the solution's project collection.
 */
using System.Collections.Concurrent;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class ProjectInfoCollection : ConcurrentKeyedCollection<string, ProjectInfo>
    {
        /// <summary>
        /// The dictionary's default string comparer is case-sensitive, so names differing only in
        /// case are separate projects.
        /// </summary>
        protected override string GetKeyForItem( ProjectInfo item )
        {
            return item.ProjectName;
        }
    }

    public class ProjectInfo
    {
        /// <summary>
        /// A ConcurrentBag cannot remove a chosen item, so these bags are only emptied whole, by
        /// taking items until none remain.
        /// </summary>
        private readonly ConcurrentBag<AspectTargetInfo> aspectTargets = new ConcurrentBag<AspectTargetInfo>();
        private readonly ConcurrentBag<AnnotationInfo> predicates = new ConcurrentBag<AnnotationInfo>();

        public ProjectInfo( SolutionInfo solution, string projectName )
        {
            this.Solution = solution;
            this.ProjectName = projectName;
        }

        public SolutionInfo Solution
        {
            get;
            private set;
        }

        public string ProjectName
        {
            get;
            private set;
        }

        public AssemblyDeclarationInfo Assembly
        {
            get;
            set;
        }

        public int ManualLinesOfCode
        {
            get;
            set;
        }

        public int PostSharpLinesOfCode
        {
            get;
            set;
        }


        public int EnhancedTypesCount
        {
            get;
            set;
        }

        internal void AddAspectTarget( AspectTargetInfo aspectTargetInfo )
        {
            this.aspectTargets.Add( aspectTargetInfo );
        }

        internal void AddAnnotation( AnnotationInfo annotationInfo )
        {
            this.predicates.Add( annotationInfo );
        }

        /// <summary>
        /// Assembly is reset first. Each taken target then runs its own cascading Unload, while
        /// annotations have no such chain and are only removed from the solution's references.
        /// </summary>
        internal void Clear()
        {
            TraceUtility.TraceInformation( "Clearing project {0}.", this.ProjectName );
            this.Assembly = null;

            AspectTargetInfo aspectTargetInfo;
            while ( this.aspectTargets.TryTake( out aspectTargetInfo ) )
            {
                aspectTargetInfo.Unload();
            }

            AnnotationInfo annotationInfo;
            while ( this.predicates.TryTake( out annotationInfo ) )
            {
                this.Solution.RemoveAspectReference( annotationInfo );
            }
        }

        internal void Unload()
        {
            TraceUtility.TraceInformation( "Unloading project {0}.", this.ProjectName );
            this.Clear();
            this.Solution.Projects.Remove( this );
        }
    }
}
