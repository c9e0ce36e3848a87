/*
 * Groups quick actions by category into view models shown in a WPF accordion, and tracks one
 * selected action across all categories. The constructor disables the control until the imported
 * visibility manager becomes available. The control is then bound and enabled again on the UI
 * thread. Setting ItemsSource rebuilds the category view models, subscribes to their property
 * changes and selects the first category by name. The category and list handlers keep the selected
 * category and item in step, and a double-click on an item raises Navigate.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.Dialogs
{
    [ThreadAffine]
    [NotifyPropertyChanged]
    public partial class ActionList : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Categories sorted by name, rebuilt on each ItemsSource assignment;
        /// OnCategoryPropertyChanged ignores notifications while this is still null.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private ImmutableList<QuickActionCategoryViewModel> categories;

        /// <summary>
        /// Backs SelectedItem; it is set only for an item of the currently selected category, or
        /// from a category that has just become selected.
        /// </summary>
        [Reference]
        private QuickActionInstanceViewModel _selectedItem;

        public ActionList()
        {
            this.InitializeComponent();
            this.IsEnabled = false;
            var quickActionVisibilityManager = this.quickActionVisibilityManager;

            // No continuation options are passed, so OnInitialized runs whether the wait completes
            // or faults, on the synchronization context of the constructing thread.
            quickActionVisibilityManager.WhenAvailableAsync().ContinueWith( this.OnInitialized, TaskScheduler.FromCurrentSynchronizationContext() );
        }

        private event EventHandler _navigate;

        public event EventHandler Navigate
        {
            add
            {
                this._navigate += value;
            }

            remove
            {
                this._navigate -= value;
            }
        }


        [Import]
        private AsyncRef<IQuickActionVisibilityManager> quickActionVisibilityManager
        {
            get;
            set;
        }

        [Reference]
        private IEnumerable<IQuickActionProperties> itemsSource;

        private bool _starsVisible;

        public bool StarsVisible
        {
            get
            {
                return this._starsVisible;
            }

            set
            {
                this._starsVisible = value;
            }
        }

        [Dispatched]
        private void OnInitialized( Task t )
        {
            this.accordion.DataContext = this;
            this.IsEnabled = true;
        }

        /// <summary>
        /// Exposes the wrapped properties object rather than the view model, or null when nothing
        /// is selected.
        /// </summary>
        public IQuickActionProperties SelectedItem
        {
            get
            {
                if ( this._selectedItem != null )
                {
                    return this._selectedItem.Object;
                }
                else
                {
                    return null;
                }
            }
        }

        public IEnumerable<IQuickActionProperties> ItemsSource
        {
            get
            {
                return this.itemsSource;
            }

            set
            {
                this.itemsSource = value;

                Dictionary<QuickActionCategory, QuickActionCategoryViewModel> viewModels = new Dictionary<QuickActionCategory, QuickActionCategoryViewModel>();

                foreach ( var quickActionProperties in this.itemsSource )
                {
                    QuickActionCategoryViewModel model;

                    // Actions without a category fall under General; for example, two actions in
                    // one category plus one with a null category yield two category view models.
                    var category = quickActionProperties.QuickAction.Category ?? QuickActionCategory.General;

                    if ( !viewModels.TryGetValue( category, out model ) )
                    {
                        model = new QuickActionCategoryViewModel( category );
                        ( (System.ComponentModel.INotifyPropertyChanged) model ).PropertyChanged += this.OnCategoryPropertyChanged;
                        viewModels.Add( category, model );
                    }

                    // Each instance keeps a back-reference to its category, which
                    // List_OnSelectionChanged uses to store the selection on that category.
                    model.Children.Add( new QuickActionInstanceViewModel( quickActionProperties, this.quickActionVisibilityManager.Value, model ) );
                }

                // Dictionary order is not meaningful, so sorting by Name fixes which category
                // comes first.
                this.categories = viewModels.Values.OrderBy( model => model.Name ).ToImmutableList();

                if ( this.categories.Count > 0 )
                {
                    // The first category is also recorded directly in _selectedCategory, so
                    // selection filtering works before any notification arrives.
                    this.categories[0].IsSelected = true;
                    this._selectedCategory = this.categories[0];
                }

                this.accordion.ItemsSource = this.categories;
            }
        }

        [Reference]
        private QuickActionCategoryViewModel _selectedCategory;

        /// <summary>
        /// Reacts to any property change of a category, not only IsSelected, and keeps at most one
        /// category selected.
        /// </summary>
        private void OnCategoryPropertyChanged( object sender, System.ComponentModel.PropertyChangedEventArgs e )
        {
            if ( this.categories == null )
            {
                return;
            }

            var category = (QuickActionCategoryViewModel) sender;

            if ( category.IsSelected )
            {
                this._selectedCategory = category;
                // Restores the item this category remembered, so switching back to a category
                // brings back its earlier choice.
                this._selectedItem = category.SelectedItem;

                foreach ( var otherCategory in this.categories )
                {
                    if ( category != otherCategory )
                    {
                        // Each deselection re-enters this handler with IsSelected false, which
                        // clears _selectedItem if it belonged to that category.
                        otherCategory.IsSelected = false;
                    }
                }
            }
            else if ( this._selectedItem == category.SelectedItem )
            {
                this._selectedItem = null;
            }
        }

        private void List_OnSelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            if ( e.AddedItems.Count > 0 )
            {
                QuickActionInstanceViewModel item = (QuickActionInstanceViewModel) e.AddedItems[0];
                // The choice is remembered on its category even when that category is not current,
                // so it can be restored later.
                item.Category.SelectedItem = item;

                // Select only items from the same category.
                if ( item.Category == this._selectedCategory )
                {
                    this._selectedItem = item;
                }
            }
            else
            {
                // No added items means the list selection was cleared.
                this._selectedItem = null;
            }
        }

        private void Item_OnDoubleClick( object sender, MouseEventArgs e )
        {
            // Copying the delegate to a local first means a concurrent unsubscribe cannot null it
            // between the check and the call.
            EventHandler navigate = this._navigate;
            navigate?.Invoke( this, EventArgs.Empty );
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged( string propertyName )
        {
            var eh = this.PropertyChanged;
            eh?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( propertyName ) );
        }

        /// <summary>
        /// Handling the preview event stops the element's descendants from consuming the wheel. A
        /// new bubbling MouseWheel event raised on the sender then reaches its ancestors, such as
        /// an outer scrolling container.
        /// </summary>
        private void UIElement_OnPreviewMouseWheel( object sender, MouseWheelEventArgs e )
        {
            e.Handled = true;

            var args = new MouseWheelEventArgs( e.MouseDevice, e.Timestamp, e.Delta ) {RoutedEvent = MouseWheelEvent};

            ( (Control) sender ).RaiseEvent( args );
        }
    }
}
