using System;

using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    /// <summary>
    /// Collection of <see cref="SymAspectUsage"/> elements.
    /// </summary>
    public class SymAspectUsageCollection : ElementCollection<SymAspectUsage>
    {
        /// <summary>
        /// Static and readonly: every collection of this type shares the same factory.
        /// </summary>
        private static readonly ICollectionFactory<SymAspectUsage> ListFactory;

        /// <summary>
        /// Initializes a new <see cref="SymAspectUsageCollection"/> collection.
        /// </summary>
        /// <param name="parent">The collection's parent element.</param>
        /// <param name="role">Collection's role (see class description).</param>
        internal SymAspectUsageCollection(Element parent, string role)
            : base(parent, role)
        {
        }

        /// <summary>
        /// Returns the shared list factory, so elements are stored in a list in the order they are
        /// added.
        /// </summary>
        internal override ICollectionFactory<SymAspectUsage> GetCollectionFactory()
        {
            return SymAspectUsageCollection.ListFactory;
        }



        /// <summary>
        /// Returns a value indicating whether lazy loading is supported.
        /// </summary>
        protected override bool IsLazyLoadingSupported
        {
            // No lazy loading: the collection holds only elements explicitly added to it.
            get { return false; }
        }


        /// <summary>
        /// Performs actual lazy loading of the collection.
        /// </summary>
        protected override void DoLazyLoading()
        {
            // Not expected to run, since IsLazyLoadingSupported returns false.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Initializes the shared factory before the first instance is created or used.
        /// </summary>
        static SymAspectUsageCollection()
        {
            ListFactory = ListFactory<SymAspectUsage>.Default;
        }
    }
}
