/*
 * Wraps a wizard label for display in a WPF view. It combines the label's own enabled and visible
 * flags with the wizard's reachability, active-step and after-final state to produce brushes and a
 * visibility value. The two constructors differ only in whether a label is attached, and the label
 * is set only there. The settable flags are plain fields, and PostSharp's property-change aspect
 * raises notifications for them and for the computed properties that read them.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Windows.Media;

namespace PostSharp.HQ.Wizard
{
    /// <summary>
    /// The thread-affine aspect restricts use of each instance to the thread that created it.
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public sealed class LabelViewModel
    {
        #region Fields
        private bool _isReacheable = false;
        private bool _isActive = false;
        private IWizardLabel _labelWizardControl;
        private bool _isAfterFinal = false;
        #endregion

        #region Constructors
        public LabelViewModel()
        {
        }

        public LabelViewModel(IWizardLabel label)
        {
            Label = label;
        }
        #endregion

        #region Properties
        public bool IsReacheable
        {
            get { return _isReacheable; }
            set { _isReacheable = value; }
        }
        public bool IsActive
        {
            get { return _isActive; }
            set { _isActive = value; }
        }
        /// <summary>
        /// Marked as a reference so the model aspects treat the label as an outside object rather
        /// than a child owned by this view model.
        /// </summary>
        [Reference]
        public IWizardLabel Label
        {
            get
            {
                return _labelWizardControl;
            }
            private set { _labelWizardControl = value; }
        }
        /// <summary>
        /// Falls back to a fixed placeholder text when no label is attached, so ToString still
        /// returns something to display.
        /// </summary>
        public string Name
        {
            get
            {
                if (Label != null)
                {
                    return Label.Label;
                }
                else
                {
                    return "(No Label)";
                }
            }
        }
        /// <summary>
        /// A step is enabled only when the label itself allows it and the wizard has marked it
        /// reachable.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return Label.IsLabelEnabled && IsReacheable;
            }
        }
        /// <summary>
        /// Active takes precedence over disabled, so an active but disabled label still gets the
        /// highlight text brush.
        /// </summary>
        public Brush Foreground
        {
            get
            {
                if (IsActive)
                {
                    return System.Windows.SystemColors.HighlightTextBrush;
                }
                else if (!IsEnabled)
                {
                    return System.Windows.SystemColors.ControlDarkDarkBrush;
                }
                else
                {
                    return System.Windows.SystemColors.ControlTextBrush;
                }
            }
        }
        public Brush Background
        {
            get
            {
                if (IsActive)
                {
                    return System.Windows.SystemColors.HighlightBrush;
                }
                else
                {
                    return System.Windows.Media.Brushes.Transparent;
                }
            }
        }
        /// <summary>
        /// True if the label is already behind the final label.
        /// </summary>
        public bool IsAfterFinal
        {
            get { return _isAfterFinal; }
            set { _isAfterFinal = value; }
        }
        /// <summary>
        /// Collapsed rather than Hidden, so a hidden label takes no layout space.
        /// </summary>
        public System.Windows.Visibility Visibility
        {
            get
            {
                if (IsVisible)
                {
                    return System.Windows.Visibility.Visible;
                }
                else
                {
                    return System.Windows.Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Labels after the final one are hidden whatever the label's own visibility flag says.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                if (IsAfterFinal)
                {
                    return false;
                }
                else
                {
                    return Label.IsLabelVisible;
                }
            }
        }
        #endregion

        #region ToString
        public override string ToString()
        {
            return Name;
        }
        #endregion
    }
}
