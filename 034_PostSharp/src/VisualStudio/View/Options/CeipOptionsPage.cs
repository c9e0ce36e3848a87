/*
 * Hosts the feedback settings page in the Visual Studio options dialog. The WpfBasedOptionsPage
 * base creates a CeipOptionsControl once through CreateWpfControl, and each time that control
 * raises Loaded the page calls its Reload method. This page overrides neither OnApply nor
 * OnActivated, so applying or activating it adds no page-specific step, and the base's storage
 * methods do nothing. The remaining members forward threading and parent-child hooks to two aspect
 * fields. They also chain aspect initialization, cloning and construction to the base, so that
 * both the base's and this class's aspect fields take part.
 */
namespace PostSharp.VisualStudio.View.Options
{
    using PostSharp.Patterns.Threading;
    using PostSharp.Aspects;
    using PostSharp.Aspects.Advices;
    using PostSharp.Aspects.Internals;
    using PostSharp.Settings.Ceip;
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// <see cref="T:PostSharp.VisualStudio.View.WpfBasedOptionsPage" /> allowing the setting of Customer Experience Improvement Program.
    /// </summary>
    [ComVisible(true), Guid("7FB3E9AD-D539-46B9-BFA7-EBA70CD60BE6")]
    [PostSharp.Patterns.Threading.ThreadAffine]
    [PostSharp.Aspects.Internals.HasOnInstanceConstructed]
    internal partial class CeipOptionsPage : WpfBasedOptionsPage
    {
        /// <summary>
        /// Name of the options page.
        /// </summary>
        public const string Name = "Feedback";

        /// <summary>
        /// Declared private here, so it is a separate field from the base class's private field of
        /// the same name, and the overrides in this class use this one.
        /// </summary>
        [NonSerialized]
        private PostSharp.Patterns.Threading.ThreadAffineAttribute _ThreadAwareAttribute;

        /// <summary>
        /// The aggregation aspect for this class, kept apart from the base's field in the same way;
        /// NonSerialized keeps both fields out of binary serialization.
        /// </summary>
        [NonSerialized]
        private PostSharp.Patterns.Model.AggregatableAttribute _AggregatableAttribute;

        /// <summary>
        /// Gets the <see cref="T:System.Windows.Controls.UserControl" /> that controls the visual aspect of the page.
        /// </summary>
        public CeipOptionsControl TypedChild => (CeipOptionsControl) this.Child;

        /// <summary>
        /// Invokes the the child window <see cref="M:PostSharp.Settings.Ceip.CeipOptionsControl.Reload" /> method.
        /// </summary>
        protected override void OnLoaded()
        {
            // TypedChild goes through the base Child getter, which caches the control, so this
            // reaches the same instance whose Loaded event triggered the call.
            this.TypedChild.Reload();
        }

        /// <summary>
        /// Gets the <see cref="T:System.Windows.Controls.UserControl" /> that controls the visual aspect of the page.
        /// </summary>
        protected override UserControl CreateWpfControl => new CeipOptionsControl {Background = Brushes.Transparent};
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override bool VisitChildren( PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        {       
            // Traversal of children is left entirely to the aggregation aspect, and its result is
            // passed back unchanged.
            return _AggregatableAttribute.VisitChildren(visitor, options, state);
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override bool VisitChildrenCore( PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        {        
            return _AggregatableAttribute.VisitChildrenCore(visitor, options, state);
        }
        /// <summary>
        /// Forwards a parent change to the aggregation aspect, while the OnParentChanged override
        /// below sends it to the thread-affinity aspect.
        /// </summary>
        [DebuggerSourceMethod(0x6001007) ]
        private void NotifyAggregatableParentChanged() 
        {  
            _AggregatableAttribute.OnParentChanged();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        [DebuggerTargetMethod(0x6001008) ]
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
            // The thread-aware implementation comes from this class's own field, not from the
            // base's.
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
            // The base's aspects are initialized first, then this class's with the Manual reason.
            base.InitializeAspects();
            this.InitializeAspectsCore(AspectInitializationReason.Manual);
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override object MemberwiseClone()
        {
            // base.MemberwiseClone already initializes the clone and re-links the base class's
            // aspect fields, so the steps below repeat that for this class's fields.
            CeipOptionsPage clone = (CeipOptionsPage) base.MemberwiseClone();
            // The clone's aspects are initialized with the Clone reason before OnCloned is given
            // the original object's aspects.
            clone.InitializeAspectsCore(AspectInitializationReason.Clone);
            clone._AggregatableAttribute.OnCloned(_AggregatableAttribute);
            clone._ThreadAwareAttribute.OnCloned(_ThreadAwareAttribute);
            return clone;
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected override void OnInstanceConstructed()
        {
            // Calling the base first lets the base's aspects see the instance as constructed
            // before this class's two aspects do; the base constructor reaches this override
            // through virtual dispatch.
            base.OnInstanceConstructed();
            _AggregatableAttribute.OnInstanceConstructed();
            _ThreadAwareAttribute.OnInstanceConstructed();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        static CeipOptionsPage()
        {
            // The static constructor runs this type's aspect binding once, before the type is
            // first used.
            PostSharp.ImplementationDetails.AspectBindings.CeipOptionsPageAspectBinding.Initialize();
        }
    }
}
