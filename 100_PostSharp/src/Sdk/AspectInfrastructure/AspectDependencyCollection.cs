/*
 * Ordered list of aspect dependencies. It adds an overload that appends every item of a sequence
 * in enumeration order through the single-item Add.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    public sealed class AspectDependencyCollection : Collection<AspectDependency>
    {
        public AspectDependencyCollection()
        {
        }

        /// <summary>
        /// Only pre-sizes the backing list to avoid regrowth; the collection can still grow past
        /// the capacity.
        /// </summary>
        public AspectDependencyCollection( int capacity )
            : base( new List<AspectDependency>( capacity ) )
        {
        }

        public void Add( IEnumerable<AspectDependency> collection )
        {
            foreach ( AspectDependency dependency in collection )
            {
                this.Add( dependency );
            }
        }
    }
}
