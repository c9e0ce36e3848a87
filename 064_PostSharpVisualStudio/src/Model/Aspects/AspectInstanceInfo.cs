/*
 * Models one applied aspect, linking an aspect class to the declaration it targets, with a flag
 * telling whether that target has been resolved yet. AspectInstanceInfoCollection stores instances
 * keyed by their Id. Unload removes the instance from its class's Instances, and the class itself
 * is unloaded once it has no instances left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using PostSharp.VisualStudio.Model.Code;
using System.Collections.ObjectModel;

namespace PostSharp.VisualStudio.Model.Aspects
{
    class AspectInstanceInfo
    {
        public static readonly IComparer<AspectInstanceInfo> ByTargetComparer = new ByTargetComparerImpl();

        private readonly AspectTargetInfoCollection targets = new AspectTargetInfoCollection();


        private class ByTargetComparerImpl : IComparer<AspectInstanceInfo>
        {
            /// <summary>
            /// Orders instances by the full name of their target declaration, using
            /// string.CompareTo, which is culture-sensitive rather than ordinal.
            /// </summary>
            public int Compare( AspectInstanceInfo x, AspectInstanceInfo y )
            {
                return x.TargetDeclaration.FullName.CompareTo(y.TargetDeclaration.FullName);
            }
        }

        public AspectInstanceInfo(AspectClassInfo aspectClass, DeclarationInfo targetDeclaration, string id, bool resolved)
        {
            AspectClass = aspectClass;
            TargetDeclaration = targetDeclaration;
            Id = id;
            IsResolved = resolved;
        }


        public AspectTargetInfoCollection Targets
        {
            get { return this.targets; }
        }

        public AspectClassInfo AspectClass { get; private set; }

        public DeclarationInfo TargetDeclaration { get; private set; }

        public string Id { get; private set; }

        public void Unload()
        {
            // Removing the last instance cascades to AspectClass.Unload, so a class stays loaded
            // only while it has instances.
            AspectClass.Instances.Remove( this );
            if ( AspectClass.Instances.Count == 0 )
            {
                AspectClass.Unload();
            }
        }

        public override string ToString()
        {
            return "AspectInstance:" + this.AspectClass.AspectClassDeclaration.ToString();
        }

        /// <summary>
        /// An instance may be resolved only once; any call after IsResolved is set throws
        /// InvalidOperationException.
        /// </summary>
        public void ResolveTargetDeclaration( DeclarationInfo targetDeclaration )
        {
            if (IsResolved)
                throw new InvalidOperationException();

            TargetDeclaration = targetDeclaration;
            IsResolved = true;
        }

        public bool IsResolved { get; private set; }
    }

    [DebuggerTypeProxy(typeof(EnumerableViewer<AspectInstanceInfo>))]
    class AspectInstanceInfoCollection : KeyedCollection<string, AspectInstanceInfo>
    {
        public void AddRange(AspectInstanceInfoCollection instances)
        {
            foreach (AspectInstanceInfo instance in instances)
            {
                // Add throws if an instance with the same Id is already present, so merging
                // overlapping collections fails partway.
                this.Add(instance);
            }
        }

        /// <summary>
        /// Sorting only reorders the underlying item list; Id lookups through the keyed dictionary
        /// are unaffected.
        /// </summary>
        public void Sort(IComparer<AspectInstanceInfo> comparer)
        {
            ((List<AspectInstanceInfo>)this.Items).Sort(comparer);
        }

        protected override string GetKeyForItem( AspectInstanceInfo item )
        {
            return item.Id;
        }



        public AspectInstanceInfo GetItem( string id )
        {

            // KeyedCollection creates its lookup dictionary only when the first item is added, so
            // an empty collection returns null here instead of querying.
            if (Dictionary == null)
            {
                return null;
            }
            else
            {
                AspectInstanceInfo aspectInstanceInfo;
                // A missing Id leaves aspectInstanceInfo null, which becomes the result.
                this.Dictionary.TryGetValue( id, out aspectInstanceInfo );
                return aspectInstanceInfo;
            }
        }

    }
}
