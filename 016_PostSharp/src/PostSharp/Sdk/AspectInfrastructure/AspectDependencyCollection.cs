using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// A collection of <see cref="AspectDependency"/> objects.
    /// </summary>
    public sealed class AspectDependencyCollection : Collection<AspectDependency>
    {

        #region Constructors

        /// <summary>
        /// Initializes a new empty <see cref="AspectDependencyCollection"/>.
        /// </summary>
        public AspectDependencyCollection()
            : base()
        {

        }

        /// <summary>
        /// Initializes a new empty <see cref="AspectDependencyCollection"/> with a specified capacity.
        /// </summary>
        /// <param name="capacity">Capacity.</param>
        public AspectDependencyCollection( int capacity )
            : base( new List<AspectDependency>( capacity ) )
        {
        }

        #endregion

        /// <summary>
        /// Adds a collection of <see cref="AspectDependency"/> objects to the current collection.
        /// </summary>
        /// <param name="collection">A collection.</param>
        public void Add( IEnumerable<AspectDependency> collection )
        {
            foreach ( AspectDependency dependency in collection )
            {
                this.Add( dependency );
            }
        }
    }
}
