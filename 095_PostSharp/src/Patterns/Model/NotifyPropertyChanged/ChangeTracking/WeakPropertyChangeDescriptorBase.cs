/*
 * Pairs a weakly referenced controller with a property path, giving value equality so descriptors
 * can sit in hashed collections without keeping controllers alive.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;


namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
    [DebuggerDisplay( "HashCode={hashCode}" )]
    abstract class WeakPropertyChangeDescriptorBase : IEquatable<WeakPropertyChangeDescriptorBase>
    {
        private readonly int hashCode;

        public abstract void RaiseEvent();

        protected WeakPropertyChangeDescriptorBase( INotifyPropertyChangedController controller, PropertyPath propertyPath )
        {
            _controllerRef = new WeakReference( controller );
            PropertyPath = propertyPath;
            // RuntimeHelpers.GetHashCode uses object identity and ignores any override on the
            // controller; computing the hash once keeps it stable after the controller is
            // collected.
            this.hashCode = RuntimeHelpers.GetHashCode( controller ) * 397 ^ propertyPath.GetHashCode();
        }

        readonly WeakReference _controllerRef;

        public INotifyPropertyChangedController Controller
        {
            get
            {
                if ( ! _controllerRef.IsAlive)
                    return null;

                // The target can be collected after IsAlive returns true, in which case the cast
                // yields null.
                try
                {
                    return (INotifyPropertyChangedController) _controllerRef.Target;
                }
                catch ( InvalidOperationException )
                {
                    // An InvalidOperationException from Target is treated the same as a collected
                    // controller.
                    return null;
                }
            }
        }
       
        public PropertyPath PropertyPath { get; private set; }
        
        public bool Equals(WeakPropertyChangeDescriptorBase other)
        {
            if (other == null)
                return false;

            var thisController = this.Controller;
            var otherController = other.Controller;

            // The stored hash is a cheap first filter; if both controllers are already collected,
            // both read null, so matching hashes and equal paths still compare equal.
            return this.hashCode == other.hashCode 
                && ReferenceEquals(thisController, otherController)
                && PropertyPath.Equals( other.PropertyPath );
        }

        public override int GetHashCode()
        {
            return this.hashCode;
        }

        public override bool Equals( object obj )
        {
            // A non-descriptor object becomes null, which Equals rejects.
            var other = obj as WeakPropertyChangeDescriptorBase;
            return Equals( other );
        }
    }
}
