namespace PostSharp.VisualStudio.View.Options
{
    using PostSharp.Patterns.Threading;
    using PostSharp.Aspects;
    using PostSharp.Aspects.Advices;
    using PostSharp.Aspects.Internals;
    using PostSharp.Settings.CompiledImages;
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// <see cref="T:PostSharp.VisualStudio.View.WpfBasedOptionsPage" /> allowing the setting of compiled images.
    /// </summary>
    [ComVisible(true), Guid("9071F1DC-407F-4617-A1EC-4B28AA5F5234")]
    [PostSharp.Patterns.Threading.ThreadAffine]
    [PostSharp.Aspects.Internals.HasOnInstanceConstructed]
    internal partial class CompiledImagesOptionsPage : WpfBasedOptionsPage
    {
        /// <summary>
        /// Name of the option page.
        /// </summary>
        public const string Name = "Compiled Images";

        [NonSerialized]
        private PostSharp.Patterns.Threading.ThreadAffineAttribute _ThreadAwareAttribute;

        [NonSerialized]
        private PostSharp.Patterns.Model.AggregatableAttribute _AggregatableAttribute;

        /// <summary>
        /// Gets the <see cref="T:System.Windows.Controls.UserControl" /> that controls the visual aspect of the page.
        /// </summary>
        public CompiledImagesControl TypedChild => (CompiledImagesControl) this.Child;

        /// <summary>
        /// Gets the <see cref="T:System.Windows.Controls.UserControl" /> that controls the visual aspect of the page.
        /// </summary>
        protected override UserControl CreateWpfControl => new CompiledImagesControl {Background = Brushes.Transparent};
        /// <summary>
        /// Reloads the user settings into the child control.
        /// </summary>
        protected override void OnLoaded()
        {
            this.TypedChild.ReloadUserSettings();
        }

        /// <summary>
        /// Persists the user selection into the service.
        /// </summary>
        protected override void OnApply()
        {
            this.TypedChild.SaveProperties();
        }

        /// <summary>
        /// Refreshes the list of installed images.
        /// </summary>
        protected override void OnActivated()
        {
            this.TypedChild.ReloadInstalledImages();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override bool VisitChildren( PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        {       
            return _AggregatableAttribute.VisitChildren(visitor, options, state);
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override bool VisitChildrenCore( PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        {        
            return _AggregatableAttribute.VisitChildrenCore(visitor, options, state);
        }
        [DebuggerSourceMethod(0x600101A) ]
        private void NotifyAggregatableParentChanged() 
        {  
            _AggregatableAttribute.OnParentChanged();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        [DebuggerTargetMethod(0x600101B) ]
        protected override void OnParentChanged()
        {
            _ThreadAwareAttribute.OnParentChanged();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        [PostSharp.Constraints.Internal]
        protected override PostSharp.Patterns.Threading.ThreadAwareAttribute __GetThreadAwareImpl()
        {
            return _ThreadAwareAttribute.__GetThreadAwareImpl();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override void OnChildAttached(object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            _ThreadAwareAttribute.OnChildAttached(child, childInfo);
        }
        /// <summary>Method invoked by the constructor or the 'initialize' method, 
        /// when the object is initialized using PostSharp Threading Model.
        ///             </summary>
        [DebuggerAspectGeneratedCode]
        protected override void InitializeAspects()
        {
            base.InitializeAspects();
            this.InitializeAspectsCore(AspectInitializationReason.Manual);
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override object MemberwiseClone()
        {
            CompiledImagesOptionsPage clone = (CompiledImagesOptionsPage) base.MemberwiseClone();
            clone.InitializeAspectsCore(AspectInitializationReason.Clone);
            clone._AggregatableAttribute.OnCloned(_AggregatableAttribute);
            clone._ThreadAwareAttribute.OnCloned(_ThreadAwareAttribute);
            return clone;
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override void OnInstanceConstructed()
        {
            base.OnInstanceConstructed();
            _AggregatableAttribute.OnInstanceConstructed();
            _ThreadAwareAttribute.OnInstanceConstructed();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        static CompiledImagesOptionsPage()
        {
            PostSharp.ImplementationDetails.AspectBindings.CompiledImagesOptionsPageAspectBinding.Initialize();
        }
    }
}
