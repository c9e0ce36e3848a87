using System;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    /// <summary>
    /// Collection of <see cref="T:SymJoinPoint" />.
    /// </summary>
    public sealed class SymJoinPointCollection : ElementCollection<SymJoinPoint>
    {
        /// <summary>
        /// Initializes a new <see cref="SymJoinPointCollection" />.
        /// </summary>
        /// <param name="parent">Element that owns the collection (can be <b>null</b>).</param>
        /// <param name="role">Role of the collection for the owner element.</param>
        internal SymJoinPointCollection( Element parent, string role ) : base( parent, role )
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

        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }
    }
}
