/*
 * Wraps one quick action category for a dialog and holds its display name, selection state and a
 * collection of child instance view models. The PostSharp aspects on the class add property change
 * notification and thread affinity, and the Child and Reference attributes mark which properties
 * it owns and which it only points to.
 */
#pragma warning disable 1591

namespace PostSharp.VisualStudio.View.Dialogs
{
    using global::PostSharp.Patterns.Model;
    using global::PostSharp.Patterns.Threading;
    using global::PostSharp.VisualStudio.Services.QuickAction;

    [ThreadAffine]
    [NotifyPropertyChanged]
    public sealed partial class QuickActionCategoryViewModel
    {
        #region  Properties

        public string Name { get; set; }

        /// <summary>
        /// Gets or sets child view models.
        /// </summary>
        [Child]
        public QuickActionInstanceViewModelCollection Children { get; set; }

        /// <summary>
        /// Gets or sets the bound object.
        /// </summary>
        [Reference]
        public QuickActionCategory Object { get; set; }

        /// <summary>
        /// Plain auto-property; change events come from the NotifyPropertyChanged aspect.
        /// </summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// Gets or sets the selected child.
        /// </summary>
        [Reference]
        public QuickActionInstanceViewModel SelectedItem { get; set; }
        #endregion

        #region  Constructors

        public QuickActionCategoryViewModel(QuickActionCategory category)
        {
            // The category is dereferenced on the next line, so a null argument throws there.
            this.Object = category;
            // Caption wins when it is not null, so a caption of "Logging" shows instead of the
            // name; a null caption falls back to Name.
            this.Name = category.Caption ?? category.Name;
            // Starts empty; the constructor adds no children.
            this.Children = new QuickActionInstanceViewModelCollection();
        }
        #endregion
    }
}
