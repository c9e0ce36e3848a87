using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Utilities;
using PostSharp.Patterns.Xaml;
using System.Windows;
using System.Windows.Media;

namespace PostSharp.Settings.Wizard
{
    /// <summary>
    /// View model representing a label (page) in the wizard.
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public sealed class LabelViewModel
    {
        private bool isReacheable;


        private bool isActive;


        private IWizardLabel label;


        /// <summary>
        /// Initializes a new instance of the <see cref="LabelViewModel"/> class.
        /// </summary>
        public LabelViewModel()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LabelViewModel"/> class.
        /// </summary>
        /// <param name="label">The wizard label.</param>
        public LabelViewModel(IWizardLabel label)
        {
            this.label = label;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this label can be reached.
        /// </summary>
        public bool IsReacheable
        {
            get { return isReacheable; }
            set { this.isReacheable = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this label is the currently active label.
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
            set { this.isActive = value; }
        }


        /// <summary>
        /// Gets the <see cref="IWizardLabel"/>.
        /// </summary>
        [Reference]
        public IWizardLabel Label
        {
            get { return this.label; }
        }


        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get
            {
                if (this.Label != null)
                {
                    return this.Label.Label;
                }
                else
                {
                    return "(No Label)";
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is enabled.
        /// </summary>        
        public bool IsEnabled
        {
            get
            {
                if (this.Label.IsLabelEnabled)
                {
                    return this.isReacheable;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets the foreground.
        /// </summary>
        public Brush Foreground
        {
            get
            {
                if (this.isActive)
                {
                    return SystemColors.HighlightTextBrush;
                }
                else if (!this.IsEnabled)
                {
                    return SystemColors.ControlDarkDarkBrush;
                }
                else
                {
                    return SystemColors.ControlTextBrush;
                }
            }
        }

        /// <summary>
        /// Gets the background.
        /// </summary>
        public Brush Background
        {
            get
            {
                if (!this.isActive)
                {
                    return Brushes.Transparent;
                }
                else
                {
                    return SystemColors.HighlightBrush;
                }
            }
        }

        private bool isAfterFinal;

        /// <summary>
        /// Gets or sets a value indicating whether this label is placed after the last visible label.
        /// </summary>
        public bool IsAfterFinal
        {
            get { return isAfterFinal; }
            set { this.isAfterFinal = value; }
        }


        /// <summary>
        /// Gets the visibility.
        /// </summary>
        public Visibility Visibility
        {
            get
            {
                if (this.IsVisible)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is visible.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                if (this.IsAfterFinal)
                {
                    return false;
                }
                else
                {
                    return this.Label.IsLabelVisible;
                }
            }
        }

        /// <summary>
        /// Returns the name of this label.
        /// </summary>
        /// <returns>
        ///   The value of <see cref="Name"/>.
        /// </returns>
        public override string ToString()
        {
            return this.Name;            
        }
    }
}
