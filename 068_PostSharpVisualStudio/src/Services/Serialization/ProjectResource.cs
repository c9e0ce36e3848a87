using System;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Serialization
{
    /// <summary>
    /// Represents an immutable representation of a resource that is part of a <see cref="ProjectResourceSection{T}"/>.
    /// </summary>
    [Immutable]
    public sealed class ProjectResource<T> : IImmutable where T : class, ISerializableProjectElement, new()
    {
        /// <summary>
        /// Gets the <see cref="ProjectResourceSection{T}"/> that owns the current resource.
        /// </summary>
        [Reference]
        public ProjectResourceSection<T> ParentSection { get; private set; }

        /// <summary>
        /// Gets the name of the current resource.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the value of the current resource.
        /// </summary>
        [Reference]
        public T Value { get; private set; }

        /// <summary>
        /// Only a section creates bound resources, so ParentSection always names the section the
        /// entry was read from.
        /// </summary>
        internal ProjectResource([NotNull] ProjectResourceSection<T> section, [Required] string name, [NotNull] T value)
        {
            this.ParentSection = section;
            this.Name = name;
            this.Value = value;
        }

        /// <summary>
        /// This constructor leaves ParentSection null; the name is not checked here, only the
        /// value.
        /// </summary>
        protected ProjectResource(string name, T value)
        {
            // A null value is rejected so every resource carries something to store.
            if (value == null)
                throw new ArgumentNullException();

            this.Name = name;
            this.Value = value;
        }
    }
}
