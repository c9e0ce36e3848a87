/*
 * Groups learning item view models under one category and display name, and exposes a WPF
 * Visibility that hides the category while it holds no items.
 */
using System.Windows;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.LearningHub
{
    [NotifyPropertyChanged, ThreadAffine]
    internal class LearningItemCategoryViewModel
    {
        /// <summary>
        /// The collection is a child of this object, but its items are only referenced, not owned.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        AdvisableCollection<LearningItemViewModel> items = new AdvisableCollection<LearningItemViewModel>();
        public LearningItemCategory Category { get; set; }

        public string Name { get; private set; }
        public AdvisableCollection<LearningItemViewModel> Items => items;

        public LearningItemCategoryViewModel(LearningItemCategory category, string name)
        {
            Category = category;
            Name = name;
        }

        /// <summary>
        /// Zero items gives Collapsed, so an empty category takes no space in the view.
        /// </summary>
        public Visibility Visibility => items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
