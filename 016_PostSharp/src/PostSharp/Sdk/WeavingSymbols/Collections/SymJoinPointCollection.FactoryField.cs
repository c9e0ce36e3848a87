/*
 * Holds SymJoinPoint elements for a parent element under a given role, building its storage from
 * one shared default list factory and declaring lazy loading unsupported.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    public sealed class SymJoinPointCollection : ElementCollection<SymJoinPoint>
    {
        /// <summary>
        /// Shared by every instance and set once, in the static constructor.
        /// </summary>
        private static readonly ICollectionFactory<SymJoinPoint> factory;

        static SymJoinPointCollection()
        {
            factory = ListFactory<SymJoinPoint>.Default;
        }

        internal SymJoinPointCollection(Element parent, string role)
            : base(parent, role)
        {
        }

        internal override ICollectionFactory<SymJoinPoint> GetCollectionFactory()
        {
            return factory;
        }

        /// <summary>
        /// Returns false to match DoLazyLoading, which throws NotSupportedException if called.
        /// </summary>
        protected override bool IsLazyLoadingSupported
        {
            get
            {
                return false;
            }
        }

        protected override void DoLazyLoading()
        {
            throw new System.NotSupportedException();
        }
    }
}
