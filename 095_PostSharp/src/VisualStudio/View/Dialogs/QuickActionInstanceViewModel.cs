/*
 * View model for one quick action listed in a dialog, holding its caption, description and
 * category plus a featured flag mirrored into a visibility manager. The constructor reads the
 * stored visibility, and setting IsFeatured writes Featured or Hidden back unless the manager is
 * absent or read-only.
 */
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using System;

namespace PostSharp.VisualStudio.View.Dialogs
{
  [NotifyPropertyChanged, ThreadAffine]
  public class QuickActionInstanceViewModel
  {
    [Reference]
    private readonly IQuickActionVisibilityManager quickActionVisibilityManager;

    private bool isFeatured;

    [Reference, IgnoreAutoChangeNotification]
    public QuickActionCategoryViewModel Category { get; private set; }

    public string Caption { get; set; }
    public string Description { get; set; }

    [Reference]
    public IQuickActionProperties Object { get; set; }

    public bool IsFeatured
    {
      get { return this.isFeatured; }
      set
      {
        // Only a real change writes through, so assigning the same value never calls
        // SetVisibility.
        if (value != this.isFeatured)
        {
          this.isFeatured = value;
          // With a null or read-only manager the local flag still changes; only persisting it is
          // skipped.
          if (this.quickActionVisibilityManager != null && !this.quickActionVisibilityManager.IsReadOnly)
          {
            this.quickActionVisibilityManager.SetVisibility(this.Object.QuickAction, value ? QuickActionVisibility.Featured : QuickActionVisibility.Hidden);
          }
        }
      }
    }

    /// <summary>
    /// A null manager gives false, since null == false does not hold.
    /// </summary>
    [IgnoreAutoChangeNotification]
    public bool IsVisibilityMutable => this.quickActionVisibilityManager?.IsReadOnly == false;

    protected QuickActionInstanceViewModel(IQuickActionProperties quickActionInstance, IQuickActionVisibilityManager quickActionVisibilityManager, QuickActionCategoryViewModel category)
    {
      this.quickActionVisibilityManager = quickActionVisibilityManager;
      this.Object = quickActionInstance;
      this.Caption = quickActionInstance.Caption;
      this.Description = quickActionInstance.Description;
      this.Category = category;
      if (this.quickActionVisibilityManager != null)
      {
        // This goes through the IsFeatured setter, so a Featured action flips the flag from false
        // and writes Featured back when the manager is writable.
        this.IsFeatured = this.quickActionVisibilityManager.GetVisibility(quickActionInstance.QuickAction) == QuickActionVisibility.Featured;
      }
    }
  }
}
