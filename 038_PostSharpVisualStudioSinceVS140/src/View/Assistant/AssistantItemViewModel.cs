/*
 * Gives assistant view models a non-generic base that returns the wrapped AssistantItem and its
 * Id. The generic subclass stores a typed item and supplies both through overrides.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;

// ReSharper disable CheckNamespace

namespace PostSharp.VisualStudio.View.Assistant
{
    [Immutable]
    public abstract class AssistantItemViewModel
    {
        public virtual string Id { get; private set; }

        protected abstract AssistantItem GetItem();

        public AssistantItem Item => this.GetItem();
    }

    [Immutable]
    public abstract partial class AssistantItemViewModel<T> : AssistantItemViewModel
        where T : AssistantItem
    {
        [Reference]
        private readonly T item;

        protected override AssistantItem GetItem()
        {
            return this.item;
        }

        public override string Id => this.item.Id;

        /// <summary>
        /// Hides the base Item with a typed version. Code that holds the base type gets the same
        /// object through GetItem.
        /// </summary>
        public T Item => this.item;
    }
}
