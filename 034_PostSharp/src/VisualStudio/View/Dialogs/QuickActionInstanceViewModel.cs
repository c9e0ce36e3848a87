/*
 * Wraps one quick action as an element of a tree view: the constructor copies caption and
 * description from the action's properties and, when a visibility manager is given, reads whether
 * the action is featured. Later changes to IsFeatured raise a change flag, and IsVisibilityMutable
 * reports whether the manager accepts edits.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View.Options.CodeActions;
using System;

namespace PostSharp.VisualStudio.View.Dialogs
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public class QuickActionInstanceViewModel : IQuickActionTreeViewElement
    {
        #region Fields

        [Reference]
        readonly IQuickActionVisibilityManager quickActionVisibilityManager;

        #endregion

        #region Properties

        bool isFeatured;

        /// <summary>
        /// Becomes true on the first real change of IsFeatured and is never reset in this class.
        /// </summary>
        public bool AnyChangeMade { get; private set; }

        [IgnoreAutoChangeNotification]
        [Reference]
        public QuickActionCategoryViewModel Category
        {
            get { return this.category; }
        }

        private readonly QuickActionCategoryViewModel category;

        public string Caption { get; set; }

        public string Description { get; set; }

        [Reference]
        public IQuickActionProperties Object { get; }

        public bool IsFeatured
        {
            set
            {
                // Comparing first means that assigning the current value is not counted as a
                // change.
                if (value != isFeatured)
                {
                    isFeatured = value;
                    AnyChangeMade = true;
                }
            }

            get
            {
                return isFeatured;
            }
        }

        [IgnoreAutoChangeNotification]
        public bool IsVisibilityMutable
        {
            get
            {
                // Without a manager the item is reported as not editable.
                if (quickActionVisibilityManager != null)
                {
                    return !this.quickActionVisibilityManager.IsReadOnly;
                }
                else
                {
                    return false;
                }
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves Object, Caption, Description, the category and the manager unset.
        /// </summary>
        protected QuickActionInstanceViewModel() { }

        public QuickActionInstanceViewModel(IQuickActionProperties quickActionInstance, IQuickActionVisibilityManager quickActionVisibilityManager, QuickActionCategoryViewModel category)
        {
            this.quickActionVisibilityManager = quickActionVisibilityManager;

            this.Object = quickActionInstance;
            this.Caption = quickActionInstance.Caption;
            this.Description = quickActionInstance.Description;

            this.category = category;

            if (this.quickActionVisibilityManager != null)
            {
                // Only Featured maps to true. The field is set directly, not through the property,
                // so AnyChangeMade stays false after construction.
                this.isFeatured = this.quickActionVisibilityManager.GetVisibility(quickActionInstance.QuickAction) == QuickActionVisibility.Featured;
            }
        }

        #endregion
    }
}
