/*
 * Change record that tells the controller, when raised, that a property reached through a child
 * path changed, and passes on whether the path's tail is now not instrumented.
 */
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
    internal class WeakChildPropertyChangeDescriptor : WeakPropertyChangeDescriptorBase
    {
        public bool TailChangedToNotInstrumented
        {
            get;
            private set;
        }

        public WeakChildPropertyChangeDescriptor( INotifyPropertyChangedController controller, PropertyPath propertyPath, bool tailChangedToNotInstrumented )
            : base( controller, propertyPath )
        {
            this.TailChangedToNotInstrumented = tailChangedToNotInstrumented;
        }

        public override void RaiseEvent()
        {
            var controller = this.Controller;
            // Controller reads null once the weakly held controller has been garbage collected,
            // and the event is then dropped.
            if ( controller == null )
            {
                return;
            }

            controller.RaiseChildPropertyChanged( this.PropertyPath, this.TailChangedToNotInstrumented );
        }
    }
}
