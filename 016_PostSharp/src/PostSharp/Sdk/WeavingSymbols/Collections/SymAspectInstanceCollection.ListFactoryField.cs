using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;
using System;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    /// <summary>
    /// Collection of <see cref="SymAspectInstance"/> elements.
    /// </summary>
    public sealed class SymAspectInstanceCollection : ElementCollection<SymAspectInstance>
    {
        /// <summary>
        /// One factory instance is shared by every collection of this type, so it must hold no
        /// per-collection state.
        /// </summary>
        private static readonly ICollectionFactory<SymAspectInstance> ListFactory;

        /// <summary>
        /// Initializes a new <see cref="SymAspectInstanceCollection"/> collection.
        /// </summary>
        /// <param name="parent">The collection's parent element.</param>
        /// <param name="role">Collection's role (see class description).</param>
        internal SymAspectInstanceCollection(Element parent, string role)
            : base(parent, role)
        {
        }

        /// <summary>
        /// Always hands back the shared list factory, so the element storage is list-based and
        /// keeps insertion order.
        /// </summary>
        internal override ICollectionFactory<SymAspectInstance> GetCollectionFactory()
        {
            return SymAspectInstanceCollection.ListFactory;
        }



        /// <summary>
        /// Returns a value indicating whether lazy loading is supported.
        /// </summary>
        protected override bool IsLazyLoadingSupported
        {
            // Reporting false means the base class is expected never to call DoLazyLoading;
            // elements exist only once added.
            get { return false; }
        }


        /// <summary>
        /// Performs actual lazy loading of the collection.
        /// </summary>
        protected override void DoLazyLoading()
        {
            // Reached only if lazy loading is attempted despite IsLazyLoadingSupported returning
            // false.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs before any instance exists, so GetCollectionFactory never returns a null factory.
        /// </summary>
        static SymAspectInstanceCollection()
        {
            ListFactory = ListFactory<SymAspectInstance>.Default;
        }
    }
}
