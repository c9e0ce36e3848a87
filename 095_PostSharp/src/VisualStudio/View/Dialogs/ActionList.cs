/*
 * Groups quick actions by category into an accordion and tracks which action is selected. Setting
 * ItemsSource builds one category view model per distinct category, sorts the categories by name
 * and selects the first one. Category PropertyChanged events clear IsSelected on every other
 * category and copy the chosen category's selected item. List selection events record the selected
 * item per category, and SelectedItem exposes it only when it belongs to the selected category.
 * The visibility manager is taken from the global service provider outside design mode and is
 * handed to each instance view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;
using Thread = System.Threading.Thread;

namespace PostSharp.VisualStudio.View.Dialogs
{
    [ThreadAffine, NotifyPropertyChanged]
    public partial class ActionList : UserControl, INotifyPropertyChanged
    {
        [Reference] private IEnumerable<IQuickActionProperties> itemsSource;

        [Child(ItemsRelationship = RelationshipKind.Reference)] private ImmutableList<QuickActionCategoryViewModel>
            categories;

        [Reference] private QuickActionInstanceViewModel selectedItem;

        private bool starsVisible;

        [Reference] private QuickActionCategoryViewModel selectedCategory;

        public ActionList()
        {
            this.InitializeComponent();
            // The accordion binds against this control itself rather than an external view model.
            this.accordion.DataContext = this;

            // Service lookup is skipped in the designer, so there the visibility manager stays
            // null.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                var componentModel = (IComponentModel) ServiceProvider.GlobalProvider.GetService(typeof(SComponentModel));
                this.quickActionVisibilityManager = componentModel.GetServiceChecked<IQuickActionVisibilityManager>();
            }
        }

        public bool StarsVisible
        {
            get => this.starsVisible;
            set => this.starsVisible = value;
        }

        public IQuickActionProperties SelectedItem
        {
            // Returns null while no action is selected in the current category.
            get { return this.selectedItem?.Object; }
        }

        public IEnumerable<IQuickActionProperties> ItemsSource
        {
            get { return this.itemsSource; }
            set
            {
                this.itemsSource = value;

                // Ensure _categories.
                var categoriesLookup = new Dictionary<QuickActionCategory, QuickActionCategoryViewModel>();

                foreach (var item in this.itemsSource)
                {
                    QuickActionCategoryViewModel category;
                    // Items with no category fall back to General, so every item lands in some
                    // group.
                    var itemCategory = item.QuickAction.Category ?? QuickActionCategory.General;
                    if (!categoriesLookup.TryGetValue(itemCategory, out category))
                    {
                        category = new QuickActionCategoryViewModel(itemCategory);
                        // Subscribed before any selection happens, so the IsSelected change below
                        // reaches OnCategoryPropertyChanged with categories already assigned.
                        category.PropertyChanged += this.OnCategoryPropertyChanged;
                        categoriesLookup.Add(itemCategory, category);
                    }

                    category.Children.Add(new QuickActionInstanceViewModel(item, this.quickActionVisibilityManager, category));
                }

                // Sorting by name fixes the accordion order; for example, categories named
                // "Threading" and "General" come out with "General" first, and that one becomes
                // selected.
                this.categories = categoriesLookup.Values
                    .OrderBy(model => model.Name)
                    .ToImmutableList();

                // An empty source leaves the previously selected category field unchanged.
                if (this.categories.Count > 0)
                {
                    this.categories[0].IsSelected = true;
                    this.selectedCategory = this.categories[0];
                }

                this.accordion.ItemsSource = this.categories;
            }
        }


        [Reference] private IQuickActionVisibilityManager quickActionVisibilityManager;

        private void OnCategoryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores notifications that arrive before any categories have been built.
            if (this.categories == null)
            {
                return;
            }

            var selectedCategory = (QuickActionCategoryViewModel) sender;

            if (selectedCategory.IsSelected)
            {
                this.selectedCategory = selectedCategory;
                this.selectedItem = selectedCategory.SelectedItem;

                // Clearing the others' IsSelected re-enters this handler through their else
                // branch.
                foreach (var category in this.categories)
                {
                    if (!ReferenceEquals(selectedCategory, category))
                    {
                        category.IsSelected = false;
                    }
                }
            }
            else
            {
                // Only clears the exposed item if it came from the category being deselected, so
                // deselecting other categories does not wipe the new selection.
                if (ReferenceEquals(this.selectedItem, selectedCategory.SelectedItem))
                {
                    this.selectedItem = null;
                }
            }
        }

        private void List_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                var addedItem = (QuickActionInstanceViewModel) e.AddedItems[0];
                // Each category remembers its own pick, even when it is not the active one.
                addedItem.Category.SelectedItem = addedItem;

                // A pick inside an inactive category is stored but not exposed until that category
                // is selected.
                if (ReferenceEquals(addedItem.Category, this.selectedCategory))
                {
                    this.selectedItem = addedItem;
                }
            }
            else
            {
                // A pure removal, with no added item, leaves nothing selected.
                this.selectedItem = null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private void UIElement_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the preview handled keeps the ListBox from consuming the wheel; re-raising
            // it as a bubbling MouseWheel event lets an enclosing scroll viewer scroll instead.
            e.Handled = true;
            var eventArg =
                new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) {RoutedEvent = MouseWheelEvent};
            ((ListBox) sender).RaiseEvent(eventArg);
        }
    }

}
