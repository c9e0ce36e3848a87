/*
 * Wraps a wizard label for display in a step list. It combines the label's own enabled and visible
 * flags with state the wizard sets (reachable, active, after final) into derived name, enabled,
 * visibility and brush properties. Setters only store fields, and the derived getters recompute on
 * each read.
 */
using PostSharp.Composition;
using PostSharp.Constraints;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Patterns;
using PostSharp.VisualStudio.Utilities;
using PostSharp.VisualStudio.Wizards;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace PostSharp.Settings.Wizard
{
    [ThreadAffine]
    [NotifyPropertyChanged]   
    public sealed class LabelViewModel: IAttachable, IThreadAware
    {
        private bool isReacheable;
        private bool isActive;
        private IWizardLabel label;
        private bool isAfterFinal;

        public LabelViewModel()
        {
        }

        /// <summary>
        /// The label is set only here; with no setter, a view model stays bound to one label.
        /// </summary>
        public LabelViewModel( IWizardLabel label )
        {
            this.label = label;
        }

        public bool IsReacheable
        {
            get { return this.isReacheable; }
            set { this.isReacheable = value; }
        }

        public bool IsActive
        {
            get { return this.isActive; }
            set { this.isActive = value; }
        }

        [Reference]
        public IWizardLabel Label
        {
            get { return this.label; }
        }

        
        public string Name
        {
            // Name is the only member that guards against a missing label, showing "(No Label)"
            // instead.
            get { return this.Label == null ? "(No Label)" : this.Label.Label; }
        }

        public bool IsEnabled
        {
            get { return this.Label.IsLabelEnabled && this.IsReacheable; }
        }

        public Brush Foreground
        {
            // Being active takes precedence: an active but disabled label still gets the highlight
            // text brush. The dimmed brush applies only to labels that are inactive and disabled.
            get { return this.IsActive? SystemColors.HighlightTextBrush : !this.IsEnabled ? SystemColors.ControlDarkDarkBrush : SystemColors.ControlTextBrush; }
        }

        public Brush Background
        {
            get { return this.IsActive ? SystemColors.HighlightBrush : Brushes.Transparent; }
        }



        public bool IsAfterFinal
        {
            get { return this.isAfterFinal; }
            set { this.isAfterFinal = value; }
        }
        public Visibility Visibility
        {
            // Collapsed rather than Hidden, so a label after the final step takes no space.
            get { return this.IsVisible ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool IsVisible
        {
            get { return !IsAfterFinal && this.Label.IsLabelVisible; }
        }



        public override string ToString()
        {
            return this.Name;
        }
    }
}
