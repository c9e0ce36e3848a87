/*
 * Holds the solution-wide model: projects, aspect classes and advices in their own collections,
 * plus an index of aspect references grouped by the unique id of the declaration they target.
 * Internal callers add and remove references one at a time, and FindAspectReferences answers
 * lookups by project name and target full name. After changing the model, callers raise Updated
 * through FireUpdated. Reset empties all four stores without raising it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;


namespace PostSharp.VisualStudio.Model.Aspects
{
    ///<summary>
    /// Represents the information about all projects in a solution model.
    /// </summary>
    public class SolutionInfo : IFindAspectReferences
    {
        /// <summary>
        /// Per-instance id, used only by ToString to tell model instances apart in traces.
        /// </summary>
        private Guid guid = Guid.NewGuid();
        readonly AdviceInfoCollection advices = new AdviceInfoCollection();
        /// <summary>
        /// Keyed by the target declaration's unique id, with concurrency level 4 and initial
        /// capacity 1024. Entries are created on the first add and dropped once their collection
        /// becomes empty.
        /// </summary>
        readonly ConcurrentDictionary<string, AspectReferenceCollection> aspectReferences = new ConcurrentDictionary<string, AspectReferenceCollection>(4,1024);
        readonly AspectClassInfoCollection aspectClasses = new AspectClassInfoCollection();
        readonly ProjectInfoCollection projects = new ProjectInfoCollection();

        internal void FireUpdated()
        {
            TraceUtility.TraceInformation("Firing SolutionInfo.Updated. {0} projects loaded with {1} aspect classes and {2} advices.",  this.projects.Count, this.aspectClasses.Count, this.advices.Count );

            // Raises the event only when handlers are attached, so a null delegate is never
            // invoked.
            if (this.Updated != null)
                      this.Updated(this, EventArgs.Empty);
        }

        public event EventHandler Updated;

        /// <summary>
        /// Gets the collection of projects in the current solutionModel model.
        /// </summary>
        public ProjectInfoCollection Projects
        {
            get { return this.projects; }
        }

        /// <summary>
        /// Gets the collection of aspect classes available in the current solutionModel model.
        /// </summary>
        public AspectClassInfoCollection AspectClasses
        {
            get { return this.aspectClasses; }
        }

        /// <summary>
        /// Gets the collection of advices available in the current solutionModel model.
        /// </summary>
        public AdviceInfoCollection Advices
        {
            get { return this.advices; }
        }


        public void Reset()
        {
            this.advices.Clear();
            this.aspectClasses.Clear();
            this.projects.Clear();
            this.aspectReferences.Clear();
        }

        internal void AddAspectReference( IAspectReference aspectReference )
        {
            var uniqueId = aspectReference.TargetDeclaration.GetUniqueId();

            // GetOrAdd creates the collection the first time a declaration gets a reference, and
            // later references for the same id go into that same collection.
            this.aspectReferences.GetOrAdd( uniqueId, _ => new AspectReferenceCollection() )
                .Add( aspectReference );
        }

        internal void RemoveAspectReference( IAspectReference aspectReference )
        {
            var uniqueId = aspectReference.TargetDeclaration.GetUniqueId();

            AspectReferenceCollection references;
            if ( this.aspectReferences.TryGetValue( uniqueId, out references ) )
            {
                references.Remove( aspectReference );

                // Remove empty entries.
                if ( references.Count == 0 )
                {
                    AspectReferenceCollection value;
                    this.aspectReferences.TryRemove( uniqueId, out value );
                }               
            }
        }
       
        public IList<IAspectReference> FindAspectReferences( string projectName, string targetFullName )
        {
            AspectReferenceCollection value;
            // The key built from project name and full name must equal the one GetUniqueId
            // produced when the reference was added, or nothing is found. A miss returns null, not
            // an empty list, and a hit returns the stored collection itself.
            return this.aspectReferences.TryGetValue( DeclarationInfo.BuildUniqueId( projectName, targetFullName ), out value)
                ? value
                : null;
        }

        public override string ToString()
        {
            return "SolutionInfo: " + this.guid.ToString();
        }
    }
}
