using System;

using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    /// <summary>
    /// Collection of <see cref="SymJoinPoint"/> elements.
    /// </summary>
    public sealed class SymJoinPointCollection : ElementCollection<SymJoinPoint>
    {
        /// <summary>
        /// Shared by every join point collection, so it must not hold per-collection state.
        /// </summary>
        private static readonly ICollectionFactory<SymJoinPoint> ListFactory;

        /// <summary>
        /// Initializes a new <see cref="SymJoinPointCollection"/> collection.
        /// </summary>
        /// <param name="parent">The collection's parent element.</param>
        /// <param name="role">Collection's role (see class description).</param>
        internal SymJoinPointCollection(Element parent, string role)
            : base(parent, role)
        {
        }

        /// <summary>
        /// Join points are kept in a list, in the order they were added.
        /// </summary>
        internal override ICollectionFactory<SymJoinPoint> GetCollectionFactory()
        {
            return SymJoinPointCollection.ListFactory;
        }


        /// <summary>
        /// Returns a value indicating whether lazy loading is supported.
        /// </summary>
        protected override bool IsLazyLoadingSupported
        {
            // Lazy loading is off; the collection contains only what was added to it.
            get { return false; }
        }


        /// <summary>
        /// Performs actual lazy loading of the collection.
        /// </summary>
        protected override void DoLazyLoading()
        {
            // Not expected to be called while IsLazyLoadingSupported returns false.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Guarantees the factory is set before any collection asks for it.
        /// </summary>
        static SymJoinPointCollection()
        {
            ListFactory = ListFactory<SymJoinPoint>.Default;
        }
    }
}
