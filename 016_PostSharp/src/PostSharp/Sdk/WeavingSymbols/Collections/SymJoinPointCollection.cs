using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{

    /// <summary>
    /// A type-strong collection of <see cref="SymJoinPoint"/> instances.
    /// </summary>
    public sealed class SymJoinPointCollection : ElementCollection<SymJoinPoint>
    {
        /// <summary>
        /// One shared list factory serves all instances, so join points are kept in a list rather
        /// than a keyed index.
        /// </summary>
        private static readonly ICollectionFactory<SymJoinPoint> DefaultCollectionFactory = ListFactory<SymJoinPoint>.Default;

        internal SymJoinPointCollection( Element parent, string role )
            : base( parent, role )
        {
        }

        internal override ICollectionFactory<SymJoinPoint> GetCollectionFactory()
        {
            return DefaultCollectionFactory;
        }

        #region LazyLoading

        /// <summary>
        /// Gets a value indicating whether the lazy loading is active on this collection.
        /// </summary>
        protected override bool IsLazyLoadingSupported
        {
            get
            {
                // Join points are only ever added explicitly. DoLazyLoading throws because lazy
                // loading is off.
                return false;
            }
        }

        /// <summary>
        /// If all collection elements are not loaded, it ensures that they are.
        /// </summary>
        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }
        #endregion
    }


}
