using PostSharp.Patterns.Model;
using System;

namespace PostSharp.Patterns.Model
{
	
	public class AggregatableAttributeTarget
	{
		private AggregatableAttributeTarget()
		{
			// The base constructor is not supposed to be called.
		}

		public virtual bool VisitChildren( ChildVisitor visitor, ChildVisitorOptions options )
		{
			// The base method is not supposed to be called.
			throw new NotSupportedException();
		}

		protected virtual void OnAncestorChanged( AncestorChangedEventArgs args )
		{
			// The base method is not supposed to be called.
			throw new NotSupportedException();
		}

		protected virtual void OnParentChanged()
		{
			// The base method is not supposed to be called.
			throw new NotSupportedException();
		}

		protected virtual void OnChildAttached( object child )
		{
			// The base method is not supposed to be called.
			throw new NotSupportedException();
		}

		protected virtual void OnChildDetached( object child )
		{
			// The base method is not supposed to be called.
			throw new NotSupportedException();
		}
	}
}
