using System.Collections.ObjectModel;

namespace PostSharp.VisualStudio.Services.Serialization
{
    /// <summary>
    /// A dictionary of serializable objects obtained from a <see cref="ProjectResourceSection{T}"/>.
    /// </summary>
    public sealed class ProjectResourceCollection<T> : KeyedCollection<string, ProjectResource<T>> where T : class, ISerializableProjectElement, new()
    {
        /// <summary>
        /// Keys are resource names, so two entries with the same name cannot coexist; adding a
        /// second one throws.
        /// </summary>
        protected override string GetKeyForItem(ProjectResource<T> item)
        {
            return item.Name;
        }
    }
}
