using PostSharp.Constraints;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    /// <summary>
    /// Interface implemented by context objects that represent a custom activity.
    /// </summary>
    [InternalImplement]
    public interface IFrigateCustomActivity
    {
        /// <summary>
        /// Adds the current activity to a custom index. By default, only root activities are indexed.
        /// </summary>
        void AddToIndex( string indexName );
    }
}
