using System.Collections.Generic;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Represents an object to which other objects can have dependencies.
    /// </summary>
    public interface IDependencyObject
    {
        /// <summary>
        /// Gets all events that should be notified when the current object changes.
        /// </summary>
         IEnumerable<INotifyPropertyChangedEvent> GetNotifyPropertyChangedEvents();
    }
}
