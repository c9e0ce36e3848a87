/*
 * Holds SymJoinPoint elements under a parent element and role, backed by a list factory shared
 * across instances and returned by GetCollectionFactory. Lazy loading is off, so items enter only
 * by being added.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;


namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    public sealed class SymJoinPointCollection : ElementCollection<SymJoinPoint>
    {
        private static readonly ICollectionFactory<SymJoinPoint> collectionFactory;

        static SymJoinPointCollection()
        {
            collectionFactory = ListFactory<SymJoinPoint>.Default;
        }

        internal SymJoinPointCollection(Element parent, string role)
            : base(parent, role)
        {
        }

        protected override bool IsLazyLoadingSupported
        {
            get { return false; }
        }


        /// <summary>
        /// Throws, because IsLazyLoadingSupported reports false.
        /// </summary>
        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }

        internal override ICollectionFactory<SymJoinPoint> GetCollectionFactory()
        {
            return collectionFactory;
        }

    }
}
