/*
 * Declares a base class hidden from editors whose five virtual hooks all throw
 * NotSupportedException: visiting children, ancestor and parent changes, and child attach and
 * detach. Any hook that is called without an override fails at run time.
 */
using PostSharp.Aspects;
using PostSharp.Reflection;
using System;
using System.ComponentModel;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Internal class not intended for direct use.
    /// </summary>
    [EditorBrowsable( EditorBrowsableState.Never )]
    public class AggregatableAttributeTargetClass
    {
        /// <summary>
        /// The constructor is internal, so only code with access to this assembly's internals can
        /// create instances.
        /// </summary>
        internal AggregatableAttributeTargetClass() { }

        /// <inheritdoc />
        [EditorBrowsable( EditorBrowsableState.Never )]
        public virtual bool VisitChildren( ChildVisitor visitor, ChildVisitorOptions options )
        {
            // There is no default traversal, so an override must visit the children and return the
            // bool result itself.
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        [EditorBrowsable( EditorBrowsableState.Never )]
        protected virtual void OnAncestorChanged( AncestorChangedEventArgs args )
        {
            throw new NotSupportedException();
        }


        /// <inheritdoc />
        [EditorBrowsable( EditorBrowsableState.Never )]
        protected virtual void OnParentChanged()
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        [EditorBrowsable( EditorBrowsableState.Never )]
        protected virtual void OnChildAttached( object child, ChildInfo childInfo )
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        [EditorBrowsable( EditorBrowsableState.Never )]
        protected virtual void OnChildDetached( object child, ChildInfo childInfo )
        {
            throw new NotSupportedException();
        }

    }




}
