/*
 * Hosts the license settings page in the Visual Studio options dialog. The WpfBasedOptionsPage
 * base creates a LicensingControl once and reuses it. Each activation of the page calls the
 * control's OnActivated, each Loaded event calls ReloadSettings, and Apply calls SaveSettings.
 * Because the base's storage load and save methods do nothing, SaveSettings on the control is
 * where this page's choices are kept. The other members forward threading and parent-child hooks
 * to this class's two aspect fields and chain initialization, cloning and construction to the
 * base.
 */
namespace PostSharp.VisualStudio.View.Options
{
    using PostSharp.Patterns.Threading;
    using PostSharp.Aspects;
    using PostSharp.Aspects.Advices;
    using PostSharp.Aspects.Internals;
    using PostSharp.Settings.Licensing;
    using System;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// <see cref="T:PostSharp.VisualStudio.View.WpfBasedOptionsPage" /> allowing the setting of the license.
    /// </summary>
    [ComVisible(true), Guid("CE8924E4-75FC-4950-A1DC-8B4943E35BD8")]
    [PostSharp.Patterns.Threading.ThreadAffine]
    [PostSharp.Aspects.Internals.HasOnInstanceConstructed]
    public partial class LicensingOptionsPage : WpfBasedOptionsPage
    {
        /// <summary>
        /// Name of the options page.
        /// </summary>
        public const string Name = "License";

        /// <summary>
        /// Private to this class and separate from the base's field of the same name; the
        /// thread-related overrides below use it.
        /// </summary>
        [NonSerialized]
        private PostSharp.Patterns.Threading.ThreadAffineAttribute _ThreadAwareAttribute;

        /// <summary>
        /// This class's aggregation aspect, used by the traversal and aggregation-parent overrides
        /// below.
        /// </summary>
        [NonSerialized]
        private PostSharp.Patterns.Model.AggregatableAttribute _AggregatableAttribute;

        /// <summary>
        /// Gets typed version of <see cref="P:PostSharp.VisualStudio.View.Options.LicensingOptionsPage.Child" />.
        /// </summary>
        public LicensingControl TypedChild => (LicensingControl) this.Child;

        /// <summary>
        /// Gets the <see cref="T:System.Windows.Controls.UserControl" /> that controls the visual aspect of the page.
        /// </summary>
        protected override UserControl CreateWpfControl => new LicensingControl {Background = Brushes.Transparent, TileBrush = SystemParameters.HighContrast ? (Brush) SystemColors.WindowBrush : new SolidColorBrush(Color.FromRgb(255, 255, 255))};
        /// <summary>
        /// Calls the <see cref="M:PostSharp.Settings.Licensing.LicensingControl.OnActivated" /> method on the <see cref="T:PostSharp.Settings.Licensing.LicensingControl" />.
        /// </summary>
        protected override void OnActivated()
        {
            // Runs after the base DialogPage.OnActivate, inside the main-thread monitor and
            // exception handler that the base OnActivate sets up.
            this.TypedChild.OnActivated();
        }

        /// <summary>
        /// Reloads the settings into the child control.
        /// </summary>
        protected override void OnLoaded()
        {
            // WPF can raise Loaded more than once for the same control, so the settings may be
            // reloaded several times during the page's life.
            this.TypedChild.ReloadSettings();
        }

        /// <summary>
        /// Saves the user-entered settings.
        /// </summary>
        protected override void OnApply()
        {
            // Runs after the base DialogPage.OnApply inside the base's monitor and error handler,
            // so a failure here is routed by that handler's FlowBehavior.
            this.TypedChild.SaveSettings();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override bool VisitChildren( PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        {       
            // Traversal of children is delegated to the aggregation aspect, and its result is
            // returned as is.
            return _AggregatableAttribute.VisitChildren(visitor, options, state);
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override bool VisitChildrenCore( PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        {        
            // Core traversal also goes to the aggregation aspect.
            return _AggregatableAttribute.VisitChildrenCore(visitor, options, state);
        }
        [DebuggerSourceMethod(0x600102D) ]
        private void NotifyAggregatableParentChanged() 
        {  
            // Sends a parent change to the aggregation aspect, while the OnParentChanged override
            // sends it to the thread-affinity aspect.
            _AggregatableAttribute.OnParentChanged();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        [DebuggerTargetMethod(0x600102E) ]
        protected override void OnParentChanged()
        {
            // Parent changes reach only the thread-affinity aspect through this override.
            _ThreadAwareAttribute.OnParentChanged();
        }
        /// <summary />
        [PostSharp.Constraints.Internal]
        [DebuggerAspectGeneratedCode]
        protected override PostSharp.Patterns.Threading.ThreadAwareAttribute __GetThreadAwareImpl()
        {
            // Answers with this class's thread-aware implementation rather than the base's.
            return _ThreadAwareAttribute.__GetThreadAwareImpl();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override void OnChildAttached(object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            // Attaching a child is handled by the thread-affinity aspect.
            _ThreadAwareAttribute.OnChildAttached(child, childInfo);
        }
        /// <summary>Method invoked by the constructor or the 'initialize' method, 
        /// when the object is initialized using PostSharp Threading Model.
        ///             </summary>
        [DebuggerAspectGeneratedCode]
        protected override void InitializeAspects()
        {
            base.InitializeAspects();
            // Runs after base.InitializeAspects so that the base's aspects are ready before this
            // class's.
            this.InitializeAspectsCore(AspectInitializationReason.Manual);
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override object MemberwiseClone()
        {
            // base.MemberwiseClone already initializes the clone and calls OnCloned for the base's
            // fields; the lines below do the same for this class's fields.
            LicensingOptionsPage clone = (LicensingOptionsPage) base.MemberwiseClone();
            // The clone's aspects must be initialized before OnCloned copies from the original's
            // aspects.
            clone.InitializeAspectsCore(AspectInitializationReason.Clone);
            clone._AggregatableAttribute.OnCloned(_AggregatableAttribute);
            clone._ThreadAwareAttribute.OnCloned(_ThreadAwareAttribute);
            return clone;
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override void OnInstanceConstructed()
        {
            // Calling the base first means its aspects are notified before this class's aspect
            // fields.
            base.OnInstanceConstructed();
            _AggregatableAttribute.OnInstanceConstructed();
            _ThreadAwareAttribute.OnInstanceConstructed();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        static LicensingOptionsPage()
        {
            // The static constructor binds this type's aspects once, before the type is first
            // used.
            PostSharp.ImplementationDetails.AspectBindings.LicensingOptionsPageAspectBinding.Initialize();
        }
    }
}
