/*
 * Remembers the last value seen for each property of the controller's instance, keyed by property
 * name, and reports whether the current value differs from it. A first query for a name not yet
 * stored records the current value and reports a change. Later queries compare without storing the
 * new value, so the baseline only moves through SetValue.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis;
using PostSharp.Patterns.Threading.Primitives;
using PostSharp.Reflection;
using PostSharp.Patterns.Common;
using PostSharp.Patterns.Common.Utilities;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
    /// <summary>
    /// Keeps track of whether the value of a property on the parent object have
    /// changed or not
    /// </summary>
    internal class PropertyValueTracker
    {
        private readonly INotifyPropertyChangedController controller;
        /// <summary>
        /// Keyed by location name alone, so two bindings with the same name share one entry.
        /// </summary>
        private readonly PortableConcurrentDictionary<string, object> memoizedValues;

        public PropertyValueTracker(INotifyPropertyChangedController controller)
        {
            this.controller = controller;
            this.memoizedValues = new PortableConcurrentDictionary<string, object>();
        }

        public void SetValue(ILocationBinding property, object value)
        {
            // A null binding is ignored, which lets the record overload pass a missing binding
            // straight through.
            if (property != null)
            {
                this.memoizedValues[ property.LocationInfo.Name ] = value;
            }
        }

        public bool HasValueChanged(ILocationBinding property)
        {
            if (!memoizedValues.TryGetValue(property.LocationInfo.Name, out var oldValue))
            {
                var newValue = property.GetValue(controller.Instance);
                SetValue(property, newValue);
                return true;
            }
            else
            {
                var newValue = property.GetValue(controller.Instance);
                // The value is read fresh on every query, but the stored value stays as it was.
                return !FieldValueComparer.AreEqual(property.LocationInfo.LocationType.IsValueType(), oldValue, newValue);
            }
        }

        public bool HasValueChanged(PropertyLocationRecord propertyRecord)
        {
            // If the record or its binding is null, this branch runs: newValue is null, SetValue
            // ignores the null binding, nothing is stored, and true is returned on every call.
            if (propertyRecord == null || propertyRecord.LocationBinding == null || !memoizedValues.TryGetValue(propertyRecord.LocationName, out var oldValue))
            {
                var newValue = propertyRecord?.LocationBinding?.GetValue(controller.Instance);
                SetValue(propertyRecord?.LocationBinding, newValue);
                return true;
            }
            else
            {
                var newValue = propertyRecord.LocationBinding.GetValue(controller.Instance);
                // Takes the value-type flag from the record rather than from the binding's
                // location type.
                return !FieldValueComparer.AreEqual(propertyRecord.LocationTypeIsValueType, oldValue, newValue);
            }
        }

    }
}
