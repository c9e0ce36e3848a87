using System;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    /// <summary>
    /// Collection of <see cref="SymJoinPoint"/>.
    /// </summary>
    public sealed class SymJoinPointCollection : ElementCollection<SymJoinPoint>
    {
        private static readonly ICollectionFactory<SymJoinPoint> collectionFactory = ListFactory<SymJoinPoint>.Default;

        /// <summary>
        /// Initializes a new <see cref="SymJoinPointCollection"/>.
        /// </summary>
        /// <param name="parent">Parent <see cref="Element"/>.</param>
        /// <param name="role">Role played by the elements in the collection
        /// in respect to their parent element (typically a constant string).</param>
        internal SymJoinPointCollection( Element parent, string role )
            : base( parent, role )
        { }

        /// <summary>
        /// Gets the collection factory (when the collection is writeable).
        /// </summary>
        internal override ICollectionFactory<SymJoinPoint> GetCollectionFactory()
        {
            return collectionFactory;
        }

        /// <summary>
        /// Gets a value indicating whether the collection is lazily loaded.
        /// </summary>
        protected override bool IsLazyLoadingSupported
        {
            get { return false; }
        }

        /// <summary>
        /// When overriden in a derived class, effectively loads the content of
        /// the current collection, that is, add the items that must be present
        /// in the collection.
        /// </summary>
        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }
    }
}
