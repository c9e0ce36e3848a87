/*
 * Two descriptors that replay a queued change notification on a weakly held controller: one raises
 * a child-path change carrying the not-instrumented flag, the other raises a property change named
 * by the path's string form.
 */
using System.Runtime.CompilerServices;


namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
    internal class WeakChildPropertyChangeDescriptor : WeakPropertyChangeDescriptorBase
    {
        public bool TailChangedToNotInstrumented { get; private set; }

        public WeakChildPropertyChangeDescriptor( INotifyPropertyChangedController controller, PropertyPath propertyPath, bool tailChangedToNotInstrumented )
            : base( controller, propertyPath )
        {
            TailChangedToNotInstrumented = tailChangedToNotInstrumented;
        }

        public override void RaiseEvent()
        {
            // Reading Controller once into a local keeps the target reachable between the null
            // check and the call; a collected controller makes this a no-op.
            var controller = this.Controller;
            if (controller == null)
                return;

            controller.RaiseChildPropertyChanged( PropertyPath, TailChangedToNotInstrumented );
        }
    }

    class WeakPropertyChangeDescriptor : WeakPropertyChangeDescriptorBase
    {
        public WeakPropertyChangeDescriptor( INotifyPropertyChangedController controller, PropertyPath propertyPath )
            : base( controller, propertyPath )
        { }

        public override void RaiseEvent()
        {
            var controller = this.Controller;
            // As in the child descriptor, a collected controller means nothing is raised.
            if (controller != null)
                controller.RaisePropertyChanged(PropertyPath.ToString());
        }
    }
}
