/*
 * Holds SymJoinPoint elements under a parent element and role, storing them through one list
 * factory shared by every instance; lazy loading is not offered.
 */
using System;
using PostSharp.Sdk.Collections;
using ReadOnlyAttribute = PostSharp.Extensibility.ReadOnlyAttribute;


namespace PostSharp.Sdk.WeavingSymbols.Collections
{
	/// <summary>
	/// Collection of <see cref="SymJoinPoint"/>.
	/// </summary>
	[ReadOnly( true )]
	public sealed class SymJoinPointCollection : PostSharp.Sdk.CodeModel.Collections.ElementCollection<SymJoinPoint>
	{
		// There is no concurrency support.

		private static readonly ICollectionFactory<SymJoinPoint> collectionFactory;

		static SymJoinPointCollection()
		{
			// The default list factory is set once and returned for every collection instance.
			collectionFactory = ListFactory<SymJoinPoint>.Default;
		}

		internal SymJoinPointCollection( PostSharp.Sdk.CodeModel.Element parent, string role )
			: base( parent, role )
		{
		}

		internal override ICollectionFactory<SymJoinPoint> GetCollectionFactory()
		{
			return collectionFactory;
		}

		/// <summary>
		/// Reports no lazy-loading support, which agrees with DoLazyLoading throwing.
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
			// Any call fails with NotSupportedException.
			throw new NotSupportedException();
		}
	}
}
