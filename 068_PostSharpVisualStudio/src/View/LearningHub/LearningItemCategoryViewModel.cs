/*
 * Holds one learning category's name and the item view models listed under it; PostSharp aspects
 * raise property-change notifications and tie access to the owning thread.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Windows;

namespace PostSharp.VisualStudio.View.LearningHub
{
    [NotifyPropertyChanged, ThreadAffine]
    internal class LearningItemCategoryViewModel
    {
        /// <summary>
        /// Composition makes this view model the owner of each item in the collection.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Composition)]
        AdvisableCollection<LearningItemViewModel> items = new AdvisableCollection<LearningItemViewModel>();

        public LearningItemCategory Category { get; set; }

        public string Name { get; private set; }

        public AdvisableCollection<LearningItemViewModel> Items => items;

        /// <summary>
        /// Hides an empty category, so zero items gives Collapsed and any count above zero gives
        /// Visible.
        /// </summary>
        public Visibility Visibility => this.items.Count != 0 ? Visibility.Visible : Visibility.Collapsed;

        public LearningItemCategoryViewModel( LearningItemCategory category, string name )
        {
            this.Category = category;
            this.Name = name;
        }
    }
}
