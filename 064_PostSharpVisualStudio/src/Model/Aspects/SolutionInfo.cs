/*
 * Holds the solution-wide model: projects, aspect classes, advices, and an index of aspect
 * references grouped by the unique id of their target declaration. Callers change the collections
 * and then call FireUpdated to notify Updated subscribers. Reset empties all four stores without
 * raising Updated.
 */
using System;
using System.Collections.Generic;
using PostSharp.VisualStudio.Model.Code;
using System.Diagnostics;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class SolutionInfo
    {
        /// <summary>
        /// Generated per instance and used only by ToString to tell SolutionInfo objects apart.
        /// </summary>
        Guid guid = Guid.NewGuid();
        private readonly AdviceInfoCollection advices = new AdviceInfoCollection();
        /// <summary>
        /// The initial capacity of 1024 only presizes the dictionary; it grows beyond that as
        /// needed.
        /// </summary>
        private readonly Dictionary<string, AspectReferenceCollection> aspectReferences = new Dictionary<string, AspectReferenceCollection>(1024);
        private readonly AspectClassInfoCollection aspectClasses = new AspectClassInfoCollection();
        private readonly ProjectInfoCollection projects = new ProjectInfoCollection();
        

        internal void FireUpdated()
        {
            Trace.TraceInformation("Firing SolutionInfo.Updated");
            // Copying the delegate to a local keeps it from becoming null between the check and
            // the call if the last handler unsubscribes meanwhile.
            EventHandler updated = Updated;
            if (updated != null)
            {
                updated(this, EventArgs.Empty);
            }
        }

        public event EventHandler Updated;

        internal ProjectInfoCollection Projects { get { return this.projects; } }
        internal AspectClassInfoCollection AspectClasses { get { return this.aspectClasses; } }
        internal AdviceInfoCollection Advices { get { return this.advices; } }

        public void Reset()
        {
            this.advices.Clear();
            this.aspectClasses.Clear();
            this.projects.Clear();
            this.aspectReferences.Clear();
        }

        internal void AddAspectReference(IAspectReference aspectReference)
        {
            // References are bucketed by the target's unique id, and a bucket is created on the
            // first reference to that target.
            string uniqueId = aspectReference.TargetDeclaration.GetUniqueId();

            AspectReferenceCollection collection;
            if (!this.aspectReferences.TryGetValue(uniqueId, out collection))
            {
                collection = new AspectReferenceCollection();
                aspectReferences.Add(uniqueId, collection);
            }
            collection.Add( aspectReference );

        }

        internal void RemoveAspectReference( IAspectReference aspectReference )
        {
            string uniqueId = aspectReference.TargetDeclaration.GetUniqueId();

            AspectReferenceCollection collection;
            if ( this.aspectReferences.TryGetValue( uniqueId, out collection ) )
            {
                collection.Remove( aspectReference );
                // Empty buckets are dropped, so FindAspectReferences returns null rather than an
                // empty collection once a target has no references.
                if ( collection.Count == 0 )
                {
                    aspectReferences.Remove(uniqueId);
                }
            }
        }


        internal AspectReferenceCollection FindAspectReferences( string targetFullName )
        {
            AspectReferenceCollection value;
            // The argument is used directly as the key, so it matches only a string equal to a
            // GetUniqueId value; otherwise the result is null.
            this.aspectReferences.TryGetValue(targetFullName, out value);
            return value;
        }


        public override string ToString()
        {
            return "SolutionInfo: " + this.guid.ToString();
        }

    }
}
