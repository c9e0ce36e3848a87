using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    /// <summary>
    /// A type-strong collection of <see cref="SymAspectUsage"/> instances.
    /// </summary>
    public class SymAspectUsageCollection : ElementCollection<SymAspectUsage>
    {
        /// <summary>
        /// One shared list factory serves all instances, so aspect usages are kept in a list rather
        /// than a keyed index.
        /// </summary>
        private static readonly ICollectionFactory<SymAspectUsage> DefaultCollectionFactory = ListFactory<SymAspectUsage>.Default;

        internal SymAspectUsageCollection(Element parent, string role)
            : base(parent, role)
        {
        }

        internal override ICollectionFactory<SymAspectUsage> GetCollectionFactory()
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
                // Usages are only ever added explicitly. DoLazyLoading throws because lazy loading
                // is off.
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
