using PostSharp.Frigate.FileFormat.Model;

namespace PostSharp.Frigate.Enumerators
{
    /// <summary>
    /// Which activities of a tree are expanded, for an <see cref="ActivityVirtualEnumerator"/>.
    /// </summary>
    public interface IActivityVirtualExpandState
    {
        /// <summary>
        /// Expands an activity. Returns the number of children made visible, or <c>null</c> if nothing changed.
        /// </summary>
        int? Expand( ActivityModel activity, ActivityModel parent, int childrenCount );

        /// <summary>
        /// Collapses an activity. Returns the number of descendants hidden, or <c>null</c> if nothing changed.
        /// </summary>
        int? Collapse( ActivityModel activity );

        bool IsExpanded( ActivityModel activity );

        void Clear();
    }
}
