/*
 * Records a change to one field or property value on a target object and replays it through an
 * ILocationBinding. Undo writes the old value back and Redo writes the new one. Consecutive
 * changes to the same location merge, so one undo restores the value from before the first change.
 * Changes to other locations are commutative, and any other kind of operation stops merging.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using PostSharp.Aspects;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Change semantic of <see cref="RecordAttribute"/> applied to a property or field.
    /// </summary>
    public sealed class FieldOperation<T> : Operation, IFieldOperation
    {
        private readonly LocationInfo locationInfo;
        private readonly ILocationBinding<T> locationBinding;
        private readonly T oldValue;

        /// <summary>
        /// Not readonly because Merge overwrites it with a later operation's new value.
        /// </summary>
        private T newValue;


        internal FieldOperation( object target, T oldValue, T newValue, ILocationBinding<T> locationBinding, LocationInfo locationInfo )
        {
            this.Target = target;
            this.oldValue = oldValue;
            this.newValue = newValue;
            this.locationBinding = locationBinding;
            this.locationInfo = locationInfo;
        }

        public object Target { get; private set; }

        object IFieldOperation.OldValue => this.oldValue;

        object IFieldOperation.NewValue => this.newValue;

        public LocationInfo Location { get { return this.locationInfo; } }

        protected internal override void Undo( ReplayContext context )
        {
            this.locationBinding.SetValue( this.Target, this.oldValue );
        }

        protected internal override void Redo( ReplayContext context )
        {
            this.locationBinding.SetValue( this.Target, this.newValue );
        }

        public override void VisitAffectedObjects( Action<object> action )
        {
            action( this.Target );
        }

        /// <summary>
        /// Compiled in only when DEBUG is defined, so its calls disappear otherwise. It reads the
        /// current value at the location and throws, showing both values, if the value differs from
        /// the expected one.
        /// </summary>
        [Conditional( "DEBUG" )]
        private void CheckValues(object expectedValue)
        {
            var actualValue = this.locationBinding.GetValue( this.Target );

            if ( !Equals( actualValue, expectedValue ) )
            {
                throw new ArgumentException( String.Format( CultureInfo.InvariantCulture, "Expected value {{{0}}}, but got {{{1}}}.", expectedValue, actualValue ) );
            }
        }

        /// <summary>
        /// Example: a field set from 1 to 2, then from 2 to 3 on the same target, returns Mergeable
        /// here. Merge then keeps old 1 and new 3, so Undo writes 1 and Redo writes 3.
        /// </summary>
        protected internal override MergeStatus GetMergeStatus( Operation subsequent )
        {
            var subsequentField = subsequent as FieldOperation<T>;

            if ( subsequentField == null )
            {
                return MergeStatus.None;
            }
            else if ( subsequentField.Target != this.Target || subsequentField.locationBinding != this.locationBinding )
            {
                return MergeStatus.Commutative;
            }
            else
            {
                return MergeStatus.Mergeable;
            }
        }

        protected internal override void Merge( Operation subsequent )
        {
            this.newValue = ( (FieldOperation<T>) subsequent ).newValue;
        }

        public override OperationKind OperationKind { get { return OperationKind.Field; } }
    }
}
