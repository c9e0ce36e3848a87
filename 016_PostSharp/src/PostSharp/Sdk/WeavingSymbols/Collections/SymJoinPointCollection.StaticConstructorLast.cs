/*
 * Stores SymJoinPoint elements in a plain in-memory list that comes from one static factory shared
 * by every instance; lazy loading is turned off, so the collection holds only items that were
 * added to it.
 */
#region

using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;

#endregion

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    public sealed class SymJoinPointCollection : ElementCollection<SymJoinPoint>
    {
        private static readonly ICollectionFactory<SymJoinPoint> collectionFactory;

        internal SymJoinPointCollection(Element parent, string role)
            : base(parent, role)
        {
        }

        internal override ICollectionFactory<SymJoinPoint>
            GetCollectionFactory()
        {
            return collectionFactory;
        }

        protected override bool IsLazyLoadingSupported
        {
            get { return false; }
        }

        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The runtime runs this before any instance exists, so collectionFactory is already set
        /// when GetCollectionFactory returns it.
        /// </summary>
        static SymJoinPointCollection()
        {
            collectionFactory = ListFactory<SymJoinPoint>.Default;
        }
    }
}
