/*
 * Wraps one quick action for a dialog, copying its caption and description and linking its
 * featured flag to a visibility manager. The constructor reads the current visibility once. Later
 * changes to IsFeatured write Featured or Hidden back, unless the manager is missing or read-only.
 * IsVisibilityMutable reports that condition to the view.
 */
namespace PostSharp.VisualStudio.View.Dialogs
{
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Services.QuickAction;

    [NotifyPropertyChanged(AttributePriority = 0x10000000)]
    [ThreadAffine(AttributePriority = 0x10000000)]
    public class QuickActionInstanceViewModel
    {
        [Reference]
        private readonly IQuickActionVisibilityManager quickActionVisibilityManager;

        private bool isFeatured;

        /// <summary>
        /// With this constructor the manager stays null, so IsFeatured changes stay local and
        /// IsVisibilityMutable is false.
        /// </summary>
        public QuickActionInstanceViewModel()
        {
        }

        public QuickActionInstanceViewModel(IQuickActionProperties quickActionInstance, IQuickActionVisibilityManager quickActionVisibilityManager, QuickActionCategoryViewModel category)
        {
            this.quickActionVisibilityManager = quickActionVisibilityManager;
            this.Object = quickActionInstance;
            this.Caption = quickActionInstance.Caption;
            this.Description = quickActionInstance.Description;
            this.Category = category;

            // This goes through the setter: a Featured action flips the flag from false to true
            // and is written back as Featured once, while any other visibility leaves it false and
            // writes nothing.
            if (this.quickActionVisibilityManager != null)
            {
                this.IsFeatured = this.quickActionVisibilityManager.GetVisibility(quickActionInstance.QuickAction) == QuickActionVisibility.Featured;
            }
        }

        [IgnoreAutoChangeNotification]
        [Reference]
        public QuickActionCategoryViewModel Category { get; private set; }

        public string Caption { get; set; }

        public string Description { get; set; }

        [Reference]
        public IQuickActionProperties Object { get; set; }

        public bool IsFeatured
        {
            get => this.isFeatured;
            set
            {
                // Assigning the current value returns early, so nothing is sent to the manager.
                if (value != this.isFeatured)
                {
                    this.isFeatured = value;
                    if (this.quickActionVisibilityManager != null && !this.quickActionVisibilityManager.IsReadOnly)
                    {
                        // Clearing the flag always sends Hidden, whatever the visibility was
                        // before.
                        this.quickActionVisibilityManager.SetVisibility(this.Object.QuickAction,
                            value
                                ? QuickActionVisibility.Featured
                                : QuickActionVisibility.Hidden);
                    }
                }
            }
        }

        [IgnoreAutoChangeNotification]
        public bool IsVisibilityMutable =>
            this.quickActionVisibilityManager != null && !this.quickActionVisibilityManager.IsReadOnly;
    }
}
