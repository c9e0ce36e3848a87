/*
 * Keeps the SymJoinPoint items of a parent element under a role, stored through the shared default
 * ListFactory. Lazy loading is unsupported and DoLazyLoading throws, so join points appear only
 * when they are added explicitly.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    public sealed class SymJoinPointCollection : ElementCollection<SymJoinPoint>
    {
        private static readonly ICollectionFactory<SymJoinPoint> factory
            = ListFactory<SymJoinPoint>.Default;

        internal SymJoinPointCollection(Element parent, string role) : base(parent, role) { }

        internal override ICollectionFactory<SymJoinPoint> GetCollectionFactory()
        {
            return factory;
        }

        protected override bool IsLazyLoadingSupported => false;

        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }
    }
}
