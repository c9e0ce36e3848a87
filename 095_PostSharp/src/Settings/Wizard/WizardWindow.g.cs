#pragma warning disable 1591
namespace PostSharp.Settings.Wizard {
    using PostSharp.Patterns.Contracts;
    using PostSharp.Patterns.Collections;
    using PostSharp.Patterns.Recording;
using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using PostSharp.Settings.ViewModel;
    using PostSharp.Settings.Utils;
    
    
    [global::PostSharp.Patterns.Threading.ThreadAffine(AttributeId = -7454774635884199102L, AttributePriority = 268435456)]
    [global::PostSharp.Aspects.Internals.HasOnInstanceConstructed]
    [global::PostSharp.Extensibility.HasInheritedAttribute(new long[] { })]
    public partial class WizardWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, PostSharp.Patterns.Model.IAttachable, PostSharp.Patterns.Threading.IThreadAware {
        
        internal PostSharp.Settings.Wizard.Wizard wizard;

        private bool _contentLoaded;

        [System.NonSerialized]
        private global::PostSharp.Patterns.Threading.ThreadAffineAttribute __threadAffineAspectInstance;

        [System.NonSerialized]
        private global::PostSharp.Patterns.Model.AggregatableAttribute __aggregatableAspectInstance;

        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/PostSharp.VisualStudio.Package.VS12.0;component/PostSharp.Settings.UI/wizard/wi" +
                    "zardwindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\PostSharp.Settings.UI\wizard\WizardWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            if ((connectionId == 1)) {
                this.wizard = ((PostSharp.Settings.Wizard.Wizard)(target));
                return;
            }
            this._contentLoaded = true;
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual bool VisitChildren(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, global::System.Object state)
        {
            return __aggregatableAspectInstance.VisitChildren(visitor, options, state);
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        [global::PostSharp.Aspects.Internals.DebuggerTargetMethod(100664361)]
        protected virtual void OnChildAttached(global::System.Object child, global::PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            __threadAffineAspectInstance.OnChildAttached(child, childInfo);
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual void OnChildDetached(global::System.Object child, global::PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            __aggregatableAspectInstance.OnChildDetached(child, childInfo);
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual void OnAncestorChanged(global::PostSharp.Patterns.Model.AncestorChangedEventArgs args)
        {
            __aggregatableAspectInstance.OnAncestorChanged(args);
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        [global::PostSharp.Aspects.Internals.DebuggerTargetMethod(100664363)]
        protected virtual void OnParentChanged()
        {
            __threadAffineAspectInstance.OnParentChanged();
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual bool VisitChildrenCore(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, global::System.Object state)
        {
            return __aggregatableAspectInstance.VisitChildrenCore(visitor, options, state);
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        bool global::PostSharp.Patterns.Model.IAttachable.AttachToParent(global::PostSharp.Patterns.Model.RelationshipInfo relationshipInfo, global::PostSharp.Patterns.Model.IAttacher attacher, global::System.Object attacherState)
        {
            return ((global::PostSharp.Patterns.Model.IAttachable)__aggregatableAspectInstance).AttachToParent(relationshipInfo, attacher, attacherState);
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        bool global::PostSharp.Patterns.Model.IAttachable.DetachFromParent()
        {
            return ((global::PostSharp.Patterns.Model.IAttachable)__aggregatableAspectInstance).DetachFromParent();
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        void global::PostSharp.Patterns.Model.IAttachable.OnDeserialization(object caller)
        {
            ((global::PostSharp.Patterns.Model.IAttachable)__aggregatableAspectInstance).OnDeserialization(caller);
        }

        object global::PostSharp.Patterns.Model.IAggregatable.Parent
        {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            get
            {
                return ((global::PostSharp.Patterns.Model.IAggregatable)__aggregatableAspectInstance).Parent;
            }
        }

        event System.EventHandler global::PostSharp.Patterns.Model.IAggregatable.ParentChanged
        {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            add
            {
                ((global::PostSharp.Patterns.Model.IAggregatable)__aggregatableAspectInstance).ParentChanged += value;
            }
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            remove
            {
                ((global::PostSharp.Patterns.Model.IAggregatable)__aggregatableAspectInstance).ParentChanged -= value;
            }
        }

        event System.EventHandler<PostSharp.Patterns.Model.AncestorChangedEventArgs> global::PostSharp.Patterns.Model.IAggregatable.AncestorChanged
        {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            add
            {
                ((global::PostSharp.Patterns.Model.IAggregatable)__aggregatableAspectInstance).AncestorChanged += value;
            }
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            remove
            {
                ((global::PostSharp.Patterns.Model.IAggregatable)__aggregatableAspectInstance).AncestorChanged -= value;
            }
        }

        global::PostSharp.Patterns.Model.RelationshipKind global::PostSharp.Patterns.Model.IAggregatable.ParentRelationship
        {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            get
            {
                return ((global::PostSharp.Patterns.Model.IAggregatable)__aggregatableAspectInstance).ParentRelationship;
            }
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        bool global::PostSharp.Patterns.Model.IAggregatable.VisitChildren(global::PostSharp.Patterns.Model.ChildVisitor visitor, [global::System.Runtime.InteropServices.OptionalAttribute()] global::PostSharp.Patterns.Model.ChildVisitorOptions options, [global::System.Runtime.InteropServices.OptionalAttribute()] global::System.Object state)
        {
            return ((global::PostSharp.Patterns.Model.IAggregatable)__aggregatableAspectInstance).VisitChildren(visitor, options, state);
        }

        [global::PostSharp.Aspects.Internals.DebuggerSourceMethod(100664346)]
        private void OnChildAttached_Source(object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            #region Source of OnChildAttached

            __aggregatableAspectInstance.OnChildAttached(child, childInfo);

            #endregion
        }

        [global::PostSharp.Constraints.Internal(AttributeId = -9126100457366996687L)]
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual global::PostSharp.Patterns.Threading.ThreadAwareAttribute __GetThreadAwareImpl()
        {
            return __threadAffineAspectInstance.__GetThreadAwareImpl();
        }

        [global::PostSharp.Aspects.Internals.DebuggerSourceMethod(100664349)]
        private void OnParentChanged_Source()
        {
            #region Source of OnParentChanged

            __aggregatableAspectInstance.OnParentChanged();

            #endregion
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        void global::PostSharp.Patterns.Threading.IThreadAware.OnParentControllerChanged(PostSharp.Patterns.Threading.IConcurrencyController parentController)
        {
            ((global::PostSharp.Patterns.Threading.IThreadAware)__threadAffineAspectInstance).OnParentControllerChanged(parentController);
        }

        global::PostSharp.Patterns.Threading.IConcurrencyController global::PostSharp.Patterns.Threading.IThreadAware.ConcurrencyController
        {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            get
            {
                return ((global::PostSharp.Patterns.Threading.IThreadAware)__threadAffineAspectInstance).ConcurrencyController;
            }
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual void InitializeAspects()
        {
            this.__InitializeAspects(global::PostSharp.Aspects.Advices.AspectInitializationReason.Manual);
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual System.Object MemberwiseClone()
        {
            global::PostSharp.Settings.Wizard.WizardWindow clone = (global::PostSharp.Settings.Wizard.WizardWindow) base.MemberwiseClone();
            clone.__InitializeAspects(global::PostSharp.Aspects.Advices.AspectInitializationReason.Clone);
            clone.__aggregatableAspectInstance.OnCloned(this.__aggregatableAspectInstance);
            clone.__threadAffineAspectInstance.OnCloned(this.__threadAffineAspectInstance);

            return clone;
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual void OnInstanceConstructed()
        {
            __aggregatableAspectInstance.OnInstanceConstructed();
            __threadAffineAspectInstance.OnInstanceConstructed();
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        static WizardWindow()
        {
            global::PostSharp.ImplementationDetails.AspectBindings2.WizardWindowAspects.Initialize();
        }

        protected WizardWindow(global::PostSharp.Aspects.ConstructorDepth @__depth) : 
                base()
        {
            if ((this.__aggregatableAspectInstance == null))
            {
                this.__aggregatableAspectInstance = global::PostSharp.ImplementationDetails.AspectBindings2.WizardWindowAspects.AggregatableAspect;
            }

            if ((this.__threadAffineAspectInstance == null))
            {
                this.__threadAffineAspectInstance = global::PostSharp.ImplementationDetails.AspectBindings2.WizardWindowAspects.ThreadAffineAspect;
            }

            this.__InitializeAspects(global::PostSharp.Aspects.Advices.AspectInitializationReason.Constructor);
            this.InitializeComponent();
            if ((System.Environment.OSVersion.Version.Major >= 6))
            {
                this.Icon = (ImageSource)global::PostSharp.Settings.Utils.Resources.CreatePostSharpIcon();
            }

            if (__depth.IsZero)
            {
                OnInstanceConstructed();
            }
        }
    }
}
#pragma warning restore 1591
