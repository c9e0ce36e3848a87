/*
 * Tracks, for each controller, the property paths that are in the middle of changing.
 * TryAddProperty refuses a path when the controller's tree already reports a prefix of it, so a
 * nested path is recorded only once.
 */
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking;

internal sealed class ChangingPropertiesAccumulator
{
    private ConditionalWeakTable<INotifyPropertyChangedController, PropertyPathPrefixTree> changingProperties = new();

    public bool TryAddProperty(INotifyPropertyChangedController controller, PropertyPath propertyPath)
    {
        // GetValue makes an empty tree the first time a controller is seen. The weak table does
        // not keep the controller alive.
        var set = this.changingProperties.GetValue(controller, _ => new PropertyPathPrefixTree());
        if (set.ContainsPrefixOf(propertyPath))
        {
            return false;
        }

        set.Add(propertyPath);
        return true;
    }

    public void Reset(INotifyPropertyChangedController controller)
    {
        this.changingProperties.Remove(controller);
    }

    /// <summary>
    /// Swapping in a new table drops the entries of every controller at once.
    /// </summary>
    public void Reset() => this.changingProperties = new ConditionalWeakTable<INotifyPropertyChangedController, PropertyPathPrefixTree>();
}
