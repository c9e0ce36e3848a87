/*
 * Serves as the base for options pages whose content is a WPF UserControl. Child builds the
 * control once through the abstract CreateWpfControl, caches it in wpfControl and hooks its Loaded
 * event to OnLoaded. DialogPage's own storage load and save are sealed to do nothing, so
 * subclasses persist their settings in OnApply and refresh them in OnActivated and OnLoaded.
 * OnActivate and OnApply each wrap the base call and the subclass hook in a main-thread monitor
 * and an exception handler, and that handler's FlowBehavior decides whether an error propagates.
 * The constructor takes the aggregation and thread-affinity aspect instances from
 * OptionsPageAspects, and most other members forward IAttachable, IAggregatable and IThreadAware
 * calls to one of those two fields.
 */
namespace PostSharp.VisualStudio.View.Options
{
    using PostSharp.Patterns.Threading;
    using PostSharp.Aspects;
    using PostSharp.Aspects.Advices;
    using PostSharp.Aspects.Internals;
    using System;
    using System.ComponentModel;
    using System.Resources;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.VisualStudio.Shell;

    /// <summary>
    /// A <see cref="T:Microsoft.VisualStudio.Shell.UIElementDialogPage" /> based on WPF. The <see cref="P:Microsoft.VisualStudio.Shell.DialogPage.Child" /> property
    /// is implemented by calling <see cref="M:PostSharp.VisualStudio.View.WpfBasedOptionsPage.CreateWpfControl" />. The subscribes to
    /// the <see cref="E:System.Windows.UIElement.Loaded" /> event and calls <see cref="M:PostSharp.VisualStudio.View.WpfBasedOptionsPage.OnLoaded" />.
    /// Overrides <see cref="M:Microsoft.VisualStudio.Shell.DialogPage.SaveSettingsToStorage" /> and <see cref="M:Microsoft.VisualStudio.Shell.DialogPage.LoadSettingsFromStorage" />
    /// to do nothing.
    /// </summary>
    [ComVisible(true), Guid("B36C9E78-B5EA-4E4E-9680-3A9D731C8524")]
    [PostSharp.Patterns.Threading.ThreadAffine]
    [PostSharp.Aspects.Internals.HasOnInstanceConstructed]
    public abstract partial class WpfBasedOptionsPage : UIElementDialogPage, PostSharp.Patterns.Model.IAttachable, PostSharp.Patterns.Threading.IThreadAware
    {
        /// <summary>
        /// Holds the control built by CreateWpfControl; it stays null until Child is first read,
        /// and every later read returns this instance.
        /// </summary>
        UserControl wpfControl;

        /// <summary>
        /// The thread-affinity aspect, set in the constructor only if still null; IThreadAware
        /// members and several hooks forward to it.
        /// </summary>
        [NonSerialized]
        private PostSharp.Patterns.Threading.ThreadAffineAttribute _ThreadAwareAttribute;

        /// <summary>
        /// The aggregation aspect, set in the constructor like the field above; IAttachable and
        /// IAggregatable members forward to it.
        /// </summary>
        [NonSerialized]
        private PostSharp.Patterns.Model.AggregatableAttribute _AggregatableAttribute;

        /// <summary>
        /// When overriden by a subclass, returns the <see cref="T:System.Windows.Controls.UserControl" /> that will be returned
        /// as the value of the <see cref="P:Microsoft.VisualStudio.Shell.DialogPage.Child" /> property.
        /// </summary>
        protected abstract UserControl CreateWpfControl { get; }

        /// <summary>
        /// Gets the <see cref="T:System.Windows.Controls.UserControl" /> that controls the visual aspect of the page.
        /// The returned value is the value of <see cref="M:PostSharp.VisualStudio.View.WpfBasedOptionsPage.CreateWpfControl" />.
        /// </summary>
        protected sealed override UIElement Child
        {
            get
            {
                // The null check makes creation lazy and one-time, so the Loaded handler is
                // attached to a single control only once.
                if (this.wpfControl == null)
                {
                    // CreateWpfControl returns a new control on each read, so it is read only here
                    // and the result is kept.
                    UserControl control = this.CreateWpfControl;
                    // WPF raises Loaded each time the element joins a loaded visual tree, so
                    // OnLoaded can run more than once for the same control.
                    control.Loaded += (sender, e) => this.OnLoaded();
                    // The field is set only after the handler is attached, so the cached control
                    // always carries it.
                    this.wpfControl = control;
                }

                // Subclasses cast this value in TypedChild, which holds only while
                // CreateWpfControl returns the type they expect.
                return this.wpfControl;
            }
        }

        /// <summary>
        /// Called when the WPF control has loaded and is used to populate default values.
        /// </summary>
        protected virtual void OnLoaded()
        {
        }

        /// <summary>
        /// Do nothing.
        /// </summary>
        public sealed override void LoadSettingsFromStorage()
        {
        }
        /// <summary>
        /// Do nothing.
        /// </summary>
        public sealed override void SaveSettingsToStorage()
        {
        }
        /// <summary>
        /// Calls the parent <see cref="M:Microsoft.VisualStudio.Shell.DialogPage.OnActivate(System.ComponentModel.CancelEventArgs)" />, then <see cref="M:PostSharp.VisualStudio.View.WpfBasedOptionsPage.OnActivated" />.
        /// </summary>
        /// <param name="e">Passed to the parent implementation.</param>
        protected sealed override void OnActivate(CancelEventArgs e)
        {
          // The outer try catches anything thrown by the monitor calls as well as by the page
          // code, and hands it to the exception handler below.
          try {
            PostSharp.Settings.MainThreadPerformanceMonitorAspect.State _bmw_state;
            // OnEntry fills _bmw_state, which OnExit needs later; the inner finally pairs the two
            // calls.
            PostSharp.ImplementationDetails.AspectBindings.OptionsPageAspects.MainThreadMonitor.OnEntry(out _bmw_state);
            try
            {
              // The base runs before the subclass hook, so if it throws, OnActivated is skipped.
              base.OnActivate(e);
              this.OnActivated();
            }
            finally {
              // Runs on both normal exit and failure, and passes the method name as a label for
              // the measurement.
              PostSharp.ImplementationDetails.AspectBindings.OptionsPageAspects.MainThreadMonitor.OnExit(ref _bmw_state, "OnActivate");
            }
          } catch (System.Exception exception) {
            // The arguments carry no instance or method arguments; only Method and Exception are
            // set before the handler runs.
            PostSharp.Aspects.MethodExecutionArgs args = new PostSharp.Aspects.MethodExecutionArgs(null, null);
            args.Method = PostSharp.ImplementationDetails.AspectBindings.OptionsPageAspects.OnActivateMethod;
            args.Exception = exception;
            // The handler sets FlowBehavior, and the switch below acts on it.
            PostSharp.ImplementationDetails.AspectBindings.OptionsPageAspects.ExceptionHandler.OnException(args);
            switch (args.FlowBehavior)
            {
              case PostSharp.Aspects.FlowBehavior.Default:
              case PostSharp.Aspects.FlowBehavior.RethrowException:
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
              case PostSharp.Aspects.FlowBehavior.Return:
              case PostSharp.Aspects.FlowBehavior.Continue:
                // Clearing the exception and breaking lets the void method return normally, so the
                // error is absorbed. A FlowBehavior value not listed also ends here without
                // rethrowing.
                args.Exception = null;
                break;
              case PostSharp.Aspects.FlowBehavior.ThrowException:
                // The handler may have replaced args.Exception, and whatever it holds is thrown.
                throw args.Exception;
            }
          }
            
        }

        /// <summary>
        /// Called by the <see cref="M:PostSharp.VisualStudio.View.WpfBasedOptionsPage.OnActivate(System.ComponentModel.CancelEventArgs)" /> procedure. Intended for sub-classes, which receive the whole page
        /// in this method.
        /// </summary>
        protected virtual void OnActivated()
        {
        }
        /// <summary>
        /// Does nothing.
        /// </summary>
        protected virtual void OnApply()
        {
        }
        /// <summary>
        /// Calls the parent <see cref="M:Microsoft.VisualStudio.Shell.DialogPage.OnApply(Microsoft.VisualStudio.Shell.DialogPage.PageApplyEventArgs)" />, then <see cref="M:PostSharp.VisualStudio.View.WpfBasedOptionsPage.OnApply" />.
        /// </summary>
        /// <param name="e">Passed to the parent implementation.</param>
        protected sealed override void OnApply(Microsoft.VisualStudio.Shell.DialogPage.PageApplyEventArgs e)
        {
          // This mirrors OnActivate, but uses SecondaryMainThreadMonitor and ErrorHandler in place
          // of MainThreadMonitor and ExceptionHandler.
          try {
            PostSharp.Settings.MainThreadPerformanceMonitorAspect.State _bmw_state;
            // State from OnEntry has to reach OnExit in the finally block below.
            PostSharp.ImplementationDetails.AspectBindings.OptionsPageAspects.SecondaryMainThreadMonitor.OnEntry(out _bmw_state);
            try
            {
              // DialogPage.OnApply runs first; if it throws, the subclass's OnApply, where
              // settings are saved, is skipped.
              base.OnApply(e);
              this.OnApply();
            }
            finally {
              // The monitor is closed whether or not the apply succeeded, labelled "OnApply".
              PostSharp.ImplementationDetails.AspectBindings.OptionsPageAspects.SecondaryMainThreadMonitor.OnExit(ref _bmw_state, "OnApply");
            }
          } catch (System.Exception exception) {
            PostSharp.Aspects.MethodExecutionArgs args = new PostSharp.Aspects.MethodExecutionArgs(null, null);
            // Only Method and Exception are filled in before the error handler is called.
            args.Method = PostSharp.ImplementationDetails.AspectBindings.OptionsPageAspects.OnApplyMethod;
            args.Exception = exception;
            PostSharp.ImplementationDetails.AspectBindings.OptionsPageAspects.ErrorHandler.OnException(args);
            switch (args.FlowBehavior)
            {
              case PostSharp.Aspects.FlowBehavior.Default:
              case PostSharp.Aspects.FlowBehavior.RethrowException:
                // Default and RethrowException both rethrow the original exception unchanged.
                throw;
              case PostSharp.Aspects.FlowBehavior.Return:
              case PostSharp.Aspects.FlowBehavior.Continue:
                // Return and Continue swallow the error, so the options dialog sees a normal
                // return.
                args.Exception = null;
                break;
              case PostSharp.Aspects.FlowBehavior.ThrowException:
                // Throws the exception held by args, which the handler may have swapped.
                throw args.Exception;
            }
          }
            
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected virtual bool VisitChildren( PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        {       
            // Parent-child traversal is entirely the aggregation aspect's work.
            return _AggregatableAttribute.VisitChildren(visitor, options, state);
        }
        /// <summary />
        [DebuggerAspectGeneratedCode]
        protected virtual bool VisitChildrenCore( PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        {        
            return _AggregatableAttribute.VisitChildrenCore(visitor, options, state);
        }
        /// <summary />
        [DebuggerAspectGeneratedCode] 
        [DebuggerTargetMethod(0x6000FF5) ]
        protected virtual void OnParentChanged()
        {
            // OnParentChanged reaches the thread-affinity aspect, whereas
            // NotifyAggregatableParentChanged reaches the aggregation aspect.
            _ThreadAwareAttribute.OnParentChanged();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode] 
        [DebuggerTargetMethod(0x6000FF7) ]
        protected virtual void OnChildAttached(object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            // Child attachment goes to the thread-affinity aspect here, and
            // NotifyAggregatableChildAttached is the path that reaches the aggregation aspect.
            _ThreadAwareAttribute.OnChildAttached(child, childInfo);
        }
        /// <summary />
        [DebuggerAspectGeneratedCode] 
        protected virtual void OnChildDetached(object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            // Detachment, unlike attachment, goes straight to the aggregation aspect.
            _AggregatableAttribute.OnChildDetached(child, childInfo);
        }
        /// <summary />
        [PostSharp.Constraints.Internal]
        [DebuggerAspectGeneratedCode] 
        protected virtual PostSharp.Patterns.Model.AggregatableAttribute __GetCanonicalAggregatableAttribute()
        {
            // The canonical aggregatable instance is whatever the aggregation aspect reports.
            return _AggregatableAttribute.__GetCanonicalAggregatableAttribute();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode] 
        protected virtual void OnAncestorChanged(PostSharp.Patterns.Model.AncestorChangedEventArgs args)
        {
            // Ancestor changes are handled by the aggregation aspect.
            _AggregatableAttribute.OnAncestorChanged(args);
        }
        /// <summary />
        [DebuggerAspectGeneratedCode] 
        bool PostSharp.Patterns.Model.IAttachable.AttachToParent(PostSharp.Patterns.Model.RelationshipInfo relationshipInfo, PostSharp.Patterns.Model.IAttacher attacher, object attacherState)
        {
            // An explicit interface implementation, so callers reach it only through an
            // IAttachable reference, and the aggregation aspect decides whether attaching
            // succeeds.
            return ((PostSharp.Patterns.Model.IAttachable) _AggregatableAttribute).AttachToParent((PostSharp.Patterns.Model.RelationshipInfo) relationshipInfo, (PostSharp.Patterns.Model.IAttacher) attacher, (object) attacherState);
        }
        /// <summary />
        [DebuggerAspectGeneratedCode] 
        bool PostSharp.Patterns.Model.IAttachable.DetachFromParent()
        {
            // The detach result comes from the aggregation aspect.
            return ((PostSharp.Patterns.Model.IAttachable) _AggregatableAttribute).DetachFromParent();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode] 
        void PostSharp.Patterns.Model.IAttachable.OnDeserialization(object caller)
        {
            ((PostSharp.Patterns.Model.IAttachable) _AggregatableAttribute).OnDeserialization((object) caller);
        }
        
        /// <summary />
        object PostSharp.Patterns.Model.IAggregatable.Parent { [DebuggerAspectGeneratedCode] get {
            // The parent is the one recorded by the aggregation aspect, not by the page itself.
            return ((PostSharp.Patterns.Model.IAggregatable) _AggregatableAttribute).Parent;
        } }
        
        /// <summary />
        event System.EventHandler PostSharp.Patterns.Model.IAggregatable.ParentChanged{ [DebuggerAspectGeneratedCode] add { ((PostSharp.Patterns.Model.IAggregatable) _AggregatableAttribute).ParentChanged +=value;}
// Handlers are stored on the aggregation aspect, so they follow that instance rather than the
// page.
[DebuggerAspectGeneratedCode] remove { ((PostSharp.Patterns.Model.IAggregatable) _AggregatableAttribute).ParentChanged -=value;}}
        /// <summary />
        event System.EventHandler<PostSharp.Patterns.Model.AncestorChangedEventArgs> PostSharp.Patterns.Model.IAggregatable.AncestorChanged{ [DebuggerAspectGeneratedCode] add { ((PostSharp.Patterns.Model.IAggregatable) _AggregatableAttribute).AncestorChanged +=value;}
// AncestorChanged subscriptions are also kept on the aggregation aspect.
[DebuggerAspectGeneratedCode] remove { ((PostSharp.Patterns.Model.IAggregatable) _AggregatableAttribute).AncestorChanged -=value;}}
        /// <summary />
        PostSharp.Patterns.Model.RelationshipKind PostSharp.Patterns.Model.IAggregatable.ParentRelationship{ [DebuggerAspectGeneratedCode] get {
            // The relationship kind is read from the aggregation aspect.
            return ((PostSharp.Patterns.Model.IAggregatable) _AggregatableAttribute).ParentRelationship;
        } }
        /// <summary />
        [DebuggerAspectGeneratedCode] 
        bool PostSharp.Patterns.Model.IAggregatable.VisitChildren(PostSharp.Patterns.Model.ChildVisitor visitor, [System.Runtime.InteropServices.Optional]PostSharp.Patterns.Model.ChildVisitorOptions options, [System.Runtime.InteropServices.Optional]object state)
        {
            // The Optional attributes let COM and late-bound callers leave out options and state.
            return ((PostSharp.Patterns.Model.IAggregatable) _AggregatableAttribute).VisitChildren((PostSharp.Patterns.Model.ChildVisitor) visitor, (PostSharp.Patterns.Model.ChildVisitorOptions) options, (object) state);
        }

        [DebuggerSourceMethod(0x6000FE6)]
        private void NotifyAggregatableParentChanged()
        {
            // Forwards to the aggregation aspect; the virtual OnParentChanged covers the
            // thread-affinity aspect instead.
            _AggregatableAttribute.OnParentChanged();
        }
        [DebuggerSourceMethod(0x6000FE7)]
        private void NotifyAggregatableChildAttached(object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            // Forwards attachment to the aggregation aspect, the counterpart of the virtual
            // OnChildAttached.
            _AggregatableAttribute.OnChildAttached(child, childInfo);
        }
    
        /// <summary />
        [PostSharp.Constraints.Internal]
        [DebuggerAspectGeneratedCode] 
        protected virtual PostSharp.Patterns.Threading.ThreadAwareAttribute __GetThreadAwareImpl()
        {
            // Subclasses override this to return their own thread-affinity field.
            return _ThreadAwareAttribute.__GetThreadAwareImpl();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode] 
        void PostSharp.Patterns.Threading.IThreadAware.OnParentControllerChanged(PostSharp.Patterns.Threading.IConcurrencyController parentController)
        {
            ((PostSharp.Patterns.Threading.IThreadAware) _ThreadAwareAttribute).OnParentControllerChanged((PostSharp.Patterns.Threading.IConcurrencyController) parentController);
        }
        /// <summary />
        PostSharp.Patterns.Threading.IConcurrencyController PostSharp.Patterns.Threading.IThreadAware.ConcurrencyController { [DebuggerAspectGeneratedCode] get {
            // The concurrency controller belongs to the thread-affinity aspect.
            return ((PostSharp.Patterns.Threading.IThreadAware) _ThreadAwareAttribute).ConcurrencyController;
        } }
        /// <summary>Method invoked by the constructor or the 'initialize' method, 
        /// when the object is initialized using PostSharp Threading Model.
        ///             </summary>
        [DebuggerAspectGeneratedCode] 
        protected virtual void InitializeAspects()
        {
            // Subclass overrides call this first and then initialize their own aspects.
            this.InitializeAspectsCore(AspectInitializationReason.Manual);
        }
        /// <summary />
        [DebuggerAspectGeneratedCode] 
        protected virtual object MemberwiseClone()
        {
            // base here is DialogPage's object-level shallow copy, so the clone starts with this
            // object's field values, wpfControl included.
            WpfBasedOptionsPage clone = (WpfBasedOptionsPage) base.MemberwiseClone();
            // Initialization with the Clone reason has to come before OnCloned, which takes the
            // original's aspects as its source.
            clone.InitializeAspectsCore(AspectInitializationReason.Clone);
            clone._AggregatableAttribute.OnCloned(_AggregatableAttribute);
            clone._ThreadAwareAttribute.OnCloned(_ThreadAwareAttribute);
            return clone;
        }
        /// <summary />
        [DebuggerAspectGeneratedCode] 
        protected virtual void OnInstanceConstructed()
        {
            // Aggregation is notified before thread affinity, and subclass overrides keep that
            // order for their own fields.
            _AggregatableAttribute.OnInstanceConstructed();
            _ThreadAwareAttribute.OnInstanceConstructed();
        }
        /// <summary />
        [DebuggerAspectGeneratedCode] 
        static WpfBasedOptionsPage()
        {
            // The static constructor runs the OptionsPageAspects binding once, before any page
            // type that derives from this class is used.
            PostSharp.ImplementationDetails.AspectBindings.OptionsPageAspects.Initialize();
        }
        
        
        /// <summary />
        protected WpfBasedOptionsPage( PostSharp.Aspects.ConstructorDepth __depth ) 
        {
            // A field is filled only while still null, so a value assigned earlier is kept.
            if (_AggregatableAttribute == null)
            {
                _AggregatableAttribute = PostSharp.ImplementationDetails.AspectBindings.OptionsPageAspects.AggregatableAspect;
            }
            if (_ThreadAwareAttribute == null)
            {
                _ThreadAwareAttribute = PostSharp.ImplementationDetails.AspectBindings.OptionsPageAspects.ThreadAffineAspect;
            }
            // Aspects are initialized with the Constructor reason before OnInstanceConstructed can
            // run.
            this.InitializeAspectsCore(AspectInitializationReason.Constructor);
            // OnInstanceConstructed runs only when the passed depth is zero. Because it is
            // virtual, the call below also runs a subclass's override, which in turn notifies that
            // subclass's own aspect fields.
            if (__depth.IsZero)
            {
                this.OnInstanceConstructed();
            } 
        }
    }
}
