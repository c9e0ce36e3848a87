/*
 * Builds an options-page tree of quick actions grouped by category and lets the user mark each one
 * as featured or hidden. The constructor disables the control until the visibility manager becomes
 * available. A continuation on the UI synchronization context then loads the actions and
 * re-enables the control; loading also reruns on each Loaded event. LoadActions groups the
 * provider's actions into category view models bound to the tree. ApplyCheckboxChanges later walks
 * that same categories list and writes back only the entries the user changed.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View.Dialogs;

namespace PostSharp.VisualStudio.View.Options.CodeActions
{
    /// <summary>
    /// Interaction logic for CodeActionsControl.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class CodeActionsControl
    {
        private AsyncRef<IQuickActionVisibilityManager> quickActionVisibilityManager;

        [Reference]
        private QuickActionProvider quickActionProvider;

        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private ImmutableList<QuickActionCategoryViewModel> categories;

        private void OnInitialized(Task obj)
        {
            this.LoadActions();
            this.IsEnabled = true;
        }

        private void LoadActions()
        {
            var dictionary = new Dictionary<QuickActionCategory, QuickActionCategoryViewModel>();

            foreach (var quickActionInstance in this.quickActionProvider.GetActions())
            {
                // Actions with no category are grouped under General.
                var category = quickActionInstance.QuickAction.Category ?? QuickActionCategory.General;

                QuickActionCategoryViewModel categoryViewModel;
                // The dictionary holds one view model per category, so actions sharing a category
                // become children of the same node.
                if (!dictionary.TryGetValue(category, out categoryViewModel))
                {
                    categoryViewModel = new QuickActionCategoryViewModel(category);
                    dictionary.Add(category, categoryViewModel);
                }

                categoryViewModel.Children.Add(new QuickActionInstanceViewModel(quickActionInstance, this.quickActionVisibilityManager.Value, categoryViewModel));
            }

            // Sorting by Name gives an alphabetical order of category nodes; the new list replaces
            // the previous one, so repeated loads rebuild rather than append.
            this.categories = dictionary.Values.OrderBy(model => model.Name).ToImmutableList();
            this.list.ItemsSource = this.categories;
        }

        private void TreeViewKeyUp( object sender, KeyEventArgs e )
        {
            if (e.Key == Key.Space || e.Key == Key.Return)
            {
                // Category nodes fail the cast and are ignored; only action rows toggle, and only
                // then is the key marked handled.
                var vm = list.SelectedItem as QuickActionInstanceViewModel;
                if (vm != null)
                {
                    vm.IsFeatured = ! vm.IsFeatured;
                    e.Handled = true;
                }
            }
        }

        private void CodeActionsControl_OnLoaded( object sender, RoutedEventArgs e )
        {
            MetricsUtilities.ReportFeatureUsage( "QuickActionManagerWindow" );

            this.LoadActions();
        }

        public void ApplyCheckboxChanges()
        {
            // Nothing is written while the manager is unavailable or read-only; otherwise
            // unchanged children are skipped and each changed one is saved as Featured if checked,
            // else Hidden.
            if ( this.quickActionVisibilityManager.Value != null )
                if (!this.quickActionVisibilityManager.Value.IsReadOnly)
                {
                    foreach (var category in this.categories)
                    {
                        foreach (var child in category.Children)
                        {
                            if (child.AnyChangeMade)
                                this.quickActionVisibilityManager.Value.SetVisibility(child.Object.QuickAction,
                                    child.IsFeatured
                                        ? QuickActionVisibility.Featured
                                        : QuickActionVisibility.Hidden);
                        }
                    }
                }
        }

        public CodeActionsControl()
        {
            this.InitializeComponent();

            // In the designer this returns before waiting on services, so the control stays
            // enabled there.
            if ( DesignerProperties.GetIsInDesignMode(this) )
                return;

            this.IsEnabled = false;

            var qam = this.quickActionVisibilityManager;
            // The continuation runs on the synchronization context captured here, so OnInitialized
            // can touch controls; it runs whether or not the task faulted.
            qam.WhenAvailableAsync().ContinueWith(this.OnInitialized, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
