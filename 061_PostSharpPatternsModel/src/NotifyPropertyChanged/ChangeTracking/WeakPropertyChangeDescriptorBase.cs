/*
 * Base for change records that hold their controller only through a weak reference, so a pending
 * record does not keep the controller alive. Equality and hashing combine the controller's
 * identity with the property path, so identical pending notifications count as duplicates.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
    [DebuggerDisplay( "HashCode={hashCode}" )]
    internal abstract class WeakPropertyChangeDescriptorBase : IEquatable<WeakPropertyChangeDescriptorBase>
    {
        private readonly int hashCode;

        private readonly WeakReference controllerRef;

        public INotifyPropertyChangedController Controller
        {
            get
            {
                // Returns null once the target is gone, including when Target throws
                // InvalidOperationException.
                if (!this.controllerRef.IsAlive)
                {
                    return null;
                }

                try
                {
                    return (INotifyPropertyChangedController) this.controllerRef.Target;
                }
                catch ( InvalidOperationException )
                {
                    return null;
                }
            }
        }

        public PropertyPath PropertyPath { get; private set; }


        protected WeakPropertyChangeDescriptorBase(INotifyPropertyChangedController controller, PropertyPath propertyPath)
        {
            this.controllerRef = new WeakReference( controller );
            this.PropertyPath = propertyPath;
            // Computed once from the identity hash, which ignores any GetHashCode override, so it
            // stays stable after the controller is collected; for example, identity hash 2 and
            // path hash 5 give 2*397=794, then 794^5=799.
            this.hashCode = RuntimeHelpers.GetHashCode( controller ) * 397 ^ propertyPath.GetHashCode();
        }

        public abstract void RaiseEvent();

        public bool Equals( WeakPropertyChangeDescriptorBase other )
        {
            if ( other == null )
            {
                return false;
            }

            INotifyPropertyChangedController localController = Controller;
            INotifyPropertyChangedController otherController = other.Controller;

            // If both controllers are collected, both sides read null and pass the reference
            // check, so the stored hash and the path decide.
            return ( hashCode == other.hashCode ) && ReferenceEquals( localController, otherController ) &&
                   this.PropertyPath.Equals( other.PropertyPath );
        }

        public override int GetHashCode()
        {
            return this.hashCode;
        }

        public override bool Equals( object obj )
        {
            WeakPropertyChangeDescriptorBase other = obj as WeakPropertyChangeDescriptorBase;
            return this.Equals( other );
        }
    }
}
