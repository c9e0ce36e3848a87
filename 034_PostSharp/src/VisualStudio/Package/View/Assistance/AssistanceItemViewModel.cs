/*
 * Wraps an assistance item for display. The non-generic base exposes the item as AssistanceItem
 * through the abstract GetItem, so code can use any view model without knowing the item type. The
 * generic subclass stores a typed item, returns it from GetItem and takes its Id from that item.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Services.Assistance;

namespace PostSharp.VisualStudio.Package.View.Assistance
{
    public abstract class AssistanceItemViewModel
    {
        protected AssistanceItemViewModel()
        {
        }

        public virtual string Id { get; private set; }

        public AssistanceItem Item
        {
            get { return this.GetItem(); }
        }

        protected abstract AssistanceItem GetItem();
    }

    public abstract class AssistanceItemViewModel<T> : AssistanceItemViewModel where T : AssistanceItem
    {
        private T item;

        protected AssistanceItemViewModel([Required]T item)
        {
            this.item = item;
        }

        protected override AssistanceItem GetItem()
        {
            return this.item;
        }

        public override string Id
        {
            get { return this.item.Id; }
        }

        /// <summary>
        /// Hides the base Item with a typed version; both return the same stored object.
        /// </summary>
        public T Item
        {
            get { return this.item; }
        }

    }
}
