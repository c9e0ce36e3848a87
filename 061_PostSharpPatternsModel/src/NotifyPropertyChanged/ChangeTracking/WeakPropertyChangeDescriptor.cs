/*
 * Change record that raises an ordinary property-changed notification with the path's string form,
 * and is skipped silently when the weakly held controller is gone.
 */
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
    internal class WeakPropertyChangeDescriptor : WeakPropertyChangeDescriptorBase
    {
        public WeakPropertyChangeDescriptor(INotifyPropertyChangedController controller, PropertyPath propertyPath)
            : base(controller, propertyPath)
        {

        }

        public override void RaiseEvent()
        {
            INotifyPropertyChangedController controller = this.Controller;
            if (controller != null)
            {
                controller.RaisePropertyChanged(this.PropertyPath.ToString());
            }
        }
    }
}
