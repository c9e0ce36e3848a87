/*
 * Keeps SymJoinPoint elements of a parent element in a list-backed collection; lazy loading is
 * turned off, and elements are added through the base collection.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    public sealed class SymJoinPointCollection : ElementCollection<SymJoinPoint>
    {
        internal SymJoinPointCollection( Element parent, string role )
            : base( parent, role )
        {
        }

        internal override ICollectionFactory<SymJoinPoint> GetCollectionFactory()
        {
            return ListFactory<SymJoinPoint>.Default;
        }

        protected override bool IsLazyLoadingSupported
        {
            get { return false; }
        }

        /// <summary>
        /// Lazy loading is reported as unsupported, so any call to this method throws.
        /// </summary>
        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }
    }
}
