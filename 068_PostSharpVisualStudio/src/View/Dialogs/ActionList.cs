/*
 * Groups quick actions into categories shown in an accordion and tracks one selected action for
 * the whole control. Setting ItemsSource builds one view model per distinct category, subscribes
 * to its property changes, sorts the categories by name and selects the first.
 * OnCategoryPropertyChanged deselects the other categories when one is selected and adopts that
 * category's remembered item. List selection events record the chosen item on its own category. A
 * double click raises Navigate, and wheel events over a list are re-raised so the enclosing view
 * scrolls.
 */
namespace PostSharp.VisualStudio.View.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Services.QuickAction;
    using Microsoft.VisualStudio.ComponentModelHost;
    using Microsoft.VisualStudio.Shell;
    using PostSharp.VisualStudio.Utils;

    #pragma warning disable 169, 414
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class ActionList : UserControl, INotifyPropertyChanged
    {
        [Reference]
        private IQuickActionVisibilityManager quickActionVisibilityManager;

        /// <summary>
        /// The category whose list currently decides selectedItem; list selections in other
        /// categories are only remembered on those categories.
        /// </summary>
        [Reference]
        private QuickActionCategoryViewModel selectedCategory;

        public ActionList()
        {
            this.InitializeComponent();
            // Bindings in the accordion's markup resolve against this control's own properties.
            this.accordion.DataContext = this;

            // In the designer no services are looked up, so quickActionVisibilityManager stays
            // null and is passed as null to the item view models.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                IComponentModel componentModel = (IComponentModel) ServiceProvider.GlobalProvider.GetService(typeof(SComponentModel));
                this.quickActionVisibilityManager = componentModel.GetServiceChecked<IQuickActionVisibilityManager>();
            }
        }

        public event EventHandler Navigate;

        public event PropertyChangedEventHandler PropertyChanged;

        [Reference]
        private IEnumerable<IQuickActionProperties> itemsSource { get; set; }

        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private ImmutableList<QuickActionCategoryViewModel> categories { get; set; }

        /// <summary>
        /// Selection of the current category only, or null when that category has no chosen item.
        /// </summary>
        [Reference]
        private QuickActionInstanceViewModel selectedItem { get; set; }

        private bool starsVisible { get; set; }

        public bool StarsVisible
        {
            get { return this.starsVisible; }
            set { this.starsVisible = value; }
        }

        /// <summary>
        /// Unwraps the selected view model to the action properties it holds, giving null when
        /// nothing is selected.
        /// </summary>
        public IQuickActionProperties SelectedItem
        {
            get
            {
                if (this.selectedItem != null)
                {
                    return this.selectedItem.Object;
                }

                return null;
            }
        }

        public IEnumerable<IQuickActionProperties> ItemsSource
        {
            get { return this.itemsSource; }
            set
            {
                this.itemsSource = value;

                Dictionary<QuickActionCategory, QuickActionCategoryViewModel> categoryViewModels = new Dictionary<QuickActionCategory, QuickActionCategoryViewModel>();

                foreach (IQuickActionProperties item in this.itemsSource)
                {
                    QuickActionCategoryViewModel categoryViewModel;
                    // Actions without a category share the General group.
                    QuickActionCategory category = item.QuickAction.Category ?? QuickActionCategory.General;

                    // The dictionary keeps one view model per category, so items in categories A,
                    // B and A yield two groups, with A holding two children.
                    if (!categoryViewModels.TryGetValue(category, out categoryViewModel))
                    {
                        categoryViewModel = new QuickActionCategoryViewModel(category);
                        ((INotifyPropertyChanged) categoryViewModel).PropertyChanged += this.OnCategoryPropertyChanged;
                        categoryViewModels.Add(category, categoryViewModel);
                    }

                    categoryViewModel.Children.Add(new QuickActionInstanceViewModel(item, this.quickActionVisibilityManager, categoryViewModel));
                }

                this.categories = categoryViewModels.Values.OrderBy(model => model.Name).ToImmutableList();
                if (this.categories.Count > 0)
                {
                    // The first category by name starts selected and becomes the current category.
                    this.categories[0].IsSelected = true;
                    this.selectedCategory = this.categories[0];
                }

                this.accordion.ItemsSource = this.categories;
            }
        }

        private void OnCategoryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // With no category list built yet there is nothing to deselect, so the notification is
            // ignored.
            if (this.categories == null)
            {
                return;
            }

            QuickActionCategoryViewModel category = (QuickActionCategoryViewModel) sender;

            if (category.IsSelected)
            {
                this.selectedCategory = category;
                this.selectedItem = category.SelectedItem;

                // Deselecting the others may re-enter this handler through the else branch below,
                // which clears selectedItem only when it belongs to that deselected category.
                foreach (QuickActionCategoryViewModel otherCategory in this.categories)
                {
                    if (otherCategory != category)
                    {
                        otherCategory.IsSelected = false;
                    }
                }
            }
            else if (this.selectedItem == category.SelectedItem)
            {
                this.selectedItem = null;
            }
        }

        private void List_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // AddedItems is empty when a list's selection is cleared.
            if (e.AddedItems.Count > 0)
            {
                QuickActionInstanceViewModel item = (QuickActionInstanceViewModel) e.AddedItems[0];
                // Each category remembers its own choice, so selecting the category later restores
                // that item through OnCategoryPropertyChanged.
                item.Category.SelectedItem = item;

                if (item.Category == this.selectedCategory)
                {
                    this.selectedItem = item;
                }
            }
            else
            {
                // Clearing any category's list clears the control's selection, whether or not that
                // category is current.
                this.selectedItem = null;
            }
        }

        private void Item_OnDoubleClick(object sender, MouseEventArgs e)
        {
            // The delegate is copied so that an unsubscribe between the null check and the call
            // cannot leave a null handler.
            EventHandler handler = this.Navigate;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void UIElement_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the preview handled keeps the list's own scrolling from consuming the wheel.
            // The copy raised as MouseWheelEvent on the list then bubbles to the outer containers.
            e.Handled = true;
            MouseWheelEventArgs forwardedArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
            forwardedArgs.RoutedEvent = UIElement.MouseWheelEvent;
            ((ListBox) sender).RaiseEvent(forwardedArgs);
        }
    }
}
