/*
 * Collects the wizard pages and progress tasks that configure the Visual Studio extensions.
 * GetParts hands a fresh VsxProcessBuilder to Build, then returns the pages that the builder's
 * Parts collection holds. The builder keeps two child collections: Parts holds wizard pages and
 * tasks holds progress tasks. Summary turns the tasks gathered so far into one
 * ProgressTaskCollection, which the summary page and the progress part both receive.
 * OpenWelcomeWebPageTask is one such task; it opens a welcome URL whose query carries the license
 * type and areas of interest. Most of the remaining members pass PostSharp ThreadAffine,
 * Aggregatable and Immutable hooks on to aspect instances held in fields.
 */
#pragma warning disable

using System;

using System.ComponentModel;

using System.Drawing;

using System.Threading;

using System.Threading.Tasks;

using PostSharp.Aspects.Advices;

using PostSharp.Extensibility;

using PostSharp.ImplementationDetails.AspectBindings2;

using PostSharp.Patterns.Collections;

using PostSharp.Patterns.Model;

using PostSharp.Patterns.Threading;

using PostSharp.Sdk.Extensibility.Licensing;

using PostSharp.Sdk.User;

using PostSharp.Settings.Licensing;

using PostSharp.Settings.Wizard;

using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.Settings.Vsx
{

    [global::PostSharp.Aspects.Internals.HasOnInstanceConstructed]
    [global::PostSharp.Extensibility.HasInheritedAttribute(new long[] {
        -7454774635576507734L,
        -7454774636772646171L})]
    [global::PostSharp.Patterns.Threading.ThreadAffine(AttributeId=6662267794500185877L, AttributePriority=536870912)]
    internal partial class WpfVsxProcess : global::PostSharp.Settings.Vsx.VsxProcess, global::PostSharp.Settings.Wizard.IWizardProcess
    {

        // ThreadAffine aspect instance for this process. OnParentChanged, OnChildAttached and
        // __GetThreadAwareImpl forward to it, and MemberwiseClone hands it to the copy's OnCloned.
        // It is marked NonSerialized, so it is not part of serialized state.
        [NonSerialized]
        private global::PostSharp.Patterns.Threading.ThreadAffineAttribute threadAffineAspect;

        // Aggregatable aspect instance. VisitChildren, VisitChildrenCore and the clone and
        // construction hooks forward to it, so parent and child tracking lives in this object.
        [NonSerialized]
        private global::PostSharp.Patterns.Model.AggregatableAttribute aggregatableAspect;
        // Builds the page list for one wizard run. Each call creates a new builder, so pages from
        // earlier calls are never reused or duplicated.
        public IWizardPart[] GetParts(global::PostSharp.Settings.Wizard.IWizardController controller)
        {
            // The builder keeps this process, so it can read MostRecentVsixVersion and pass it to
            // CloseAppsPage. It keeps the controller so that each page it creates can be bound to
            // it.
            global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder builder = new global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder(((global::PostSharp.Settings.Vsx.WpfVsxProcess )(this)), controller);
            // Build fills the builder by calling its methods, such as MissingPrerequisite, AddTask
            // or Summary, which append to Parts or tasks.
            this.Build(builder);
            // Parts is null after NotRequired, and then an empty array is returned instead. For
            // example, NotRequired gives length 0, while one prerequisite page plus Summary gives
            // three parts.
            return builder.Parts == null ? new IWizardPart[0] : builder.Parts.ToArray();
        }

        // Child traversal is handed to the Aggregatable aspect, which knows which members carry
        // the Child attribute.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected override bool VisitChildren(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object state) { return aggregatableAspect.VisitChildren(visitor, options, state); }
        // Parent changes go to the ThreadAffine aspect, which ties this object's thread affinity
        // to its parent.
        [global::PostSharp.Aspects.Internals.DebuggerTargetMethod(100665178)]
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected override void OnParentChanged() { threadAffineAspect.OnParentChanged();  }

        // VisitChildrenCore is handed to the Aggregatable aspect, in the same way as
        // VisitChildren.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected override bool VisitChildrenCore(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object state) { return aggregatableAspect.VisitChildrenCore(visitor, options, state); }
        // A newly attached child is reported to the ThreadAffine aspect.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected override void OnChildAttached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo) { threadAffineAspect.OnChildAttached(child, childInfo);  }

        // Exposes the ThreadAware implementation that the ThreadAffine aspect holds, so the
        // threading model can find the controller governing this object.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        [global::PostSharp.Constraints.Internal(AttributeId=-9126100457366996687L)]
        protected override ThreadAwareAttribute __GetThreadAwareImpl() { return threadAffineAspect.__GetThreadAwareImpl(); }

        // Manual re-initialization of aspects. The base class runs its own initialization first,
        // and then this class's aspects are set up with reason Manual.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected override void InitializeAspects()
        {
            // The base runs first, so base aspects exist before this class's aspects start.
            base.InitializeAspects();
            this.InitializeAspectsCore(AspectInitializationReason.Manual);
        }
        // MemberwiseClone is a shallow copy, so right after the copy the clone's aspect fields
        // point at the source's aspect objects. The steps below give the clone its own aspect
        // state.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected override object MemberwiseClone()
        {
            global::PostSharp.Settings.Vsx.WpfVsxProcess result = ((global::PostSharp.Settings.Vsx.WpfVsxProcess)(base.MemberwiseClone()));
            // Re-initializes with reason Clone before OnCloned. This order lets each aspect on the
            // copy receive its counterpart from the source through OnCloned.
            result.InitializeAspectsCore(AspectInitializationReason.Clone);
            // Aggregatable first, then ThreadAffine. This is the same order that
            // OnInstanceConstructed uses.
            result.aggregatableAspect.OnCloned(this.aggregatableAspect);
            result.threadAffineAspect.OnCloned(this.threadAffineAspect);
            return result;
        }
        // Runs once construction is complete. The base hook runs first, then the Aggregatable
        // aspect, then the ThreadAffine aspect.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected override void OnInstanceConstructed()
        {
            base.OnInstanceConstructed();
            this.aggregatableAspect.OnInstanceConstructed();
            this.threadAffineAspect.OnInstanceConstructed();
        }
        // The type initializer prepares the aspect instances shared by this type before any
        // instance is created.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        static WpfVsxProcess()
        {
            WpfVsxProcessAspects.Initialize();
        }

        [global::PostSharp.Patterns.Threading.ThreadAffine]
        [global::PostSharp.Aspects.Internals.HasOnInstanceConstructed]
        private partial class VsxProcessBuilder : global::PostSharp.Settings.Vsx.VsxProcess.IVsxProcessBuilder, global::PostSharp.Patterns.Model.IAttachable, global::PostSharp.Patterns.Threading.IThreadAware
        {
            /// <summary>
            /// Marked Reference rather than Child, so the Aggregatable aspect does not treat the
            /// controller as owned by the builder.
            /// </summary>
            [global::PostSharp.Patterns.Model.Reference]
            private readonly global::PostSharp.Settings.Wizard.IWizardController controller;

            /// <summary>
            /// The owning process, also marked Reference. It supplies MostRecentVsixVersion for
            /// WelcomeWebPage and is passed to CloseAppsPage.
            /// </summary>
            [global::PostSharp.Patterns.Model.Reference]
            private readonly global::PostSharp.Settings.Vsx.WpfVsxProcess vsxProcess;
            /// <summary>
            /// Backing store for the tasks property. It is read directly by the tasks getter, and
            /// writes reach it through a binding's SetValue.
            /// </summary>
            private AdvisableCollection<global::PostSharp.Settings.Wizard.Progress.IProgressTask> tasksField;
            /// <summary>
            /// Backing store for the parts property. The bindings' GetValue and SetValue read and
            /// write it.
            /// </summary>
            private AdvisableCollection<global::PostSharp.Settings.Wizard.IWizardPart> partsField;
            /// <summary>
            /// The builder's own ThreadAffine aspect instance. The constructor takes it from
            /// VsxProcessBuilderAspects when the field is still null.
            /// </summary>
            [NonSerialized]
            private global::PostSharp.Patterns.Threading.ThreadAffineAttribute threadAffineAspect;

            /// <summary>
            /// The builder's Aggregatable aspect. It receives every assignment to parts and tasks
            /// through OnSetValue.
            /// </summary>
            [NonSerialized]
            private global::PostSharp.Patterns.Model.AggregatableAttribute aggregatableAspect;
            /// <summary>
            /// Public view of the page list. Its private setter routes through the parts property,
            /// so each assignment, including null, passes through the Aggregatable aspect.
            /// </summary>
            [global::PostSharp.Patterns.Model.Child]
            public AdvisableCollection<global::PostSharp.Settings.Wizard.IWizardPart> Parts
            {
                get
                {
                    return this.parts;
                }
                private set
                {
                    this.parts = value;
                }
            }

            /// <summary>
            /// Marks the whole process as unnecessary by clearing both collections. GetParts then
            /// returns an empty array because Parts is null.
            /// </summary>
            public void NotRequired()
            {
                // Assignments go through the property setters, so the aspect also sees the old
                // collections being replaced by null.
                this.Parts = null;
                this.tasks = null;
            }

            /// <summary>
            /// A warning page, not an error page: CreatePrerequisitePage receives false, so the
            /// page gets the warning icon.
            /// </summary>
            public void SomeIneligiblePackages(string message)
            {
                this.Parts.Add(this.CreatePrerequisitePage(message, false));
            }

            /// <summary>
            /// Queues the hidden welcome-page task. The version passed here decides later which
            /// welcome URL Execute opens.
            /// </summary>
            public void WelcomeWebPage()
            {
                // MostRecentVsixVersion is read when this method runs, not when the task executes.
                this.tasks.Add(new global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask(this.vsxProcess.MostRecentVsixVersion));
            }

            /// <summary>
            /// Appends two parts in order: a summary page, then the progress part that runs the
            /// tasks. Tasks meant to appear in them are added before this call.
            /// </summary>
            public void Summary()
            {
                // A single ProgressTaskCollection instance is built from the task list and shared
                // by both parts below.
                ProgressTaskCollection tasks = new ProgressTaskCollection(this.tasks);
                // The summary page shows the shared task collection with a fixed caption and
                // label, and receives false as its last argument.
                this.Parts.Add(new SummaryPage(this.controller, tasks, "Configure PostSharp Tools for Visual Studio.", "Visual Studio Extensions", false) { });
                // The progress process runs the same tasks. ToWizardPart adapts it to the
                // controller, so it can sit in Parts next to ordinary pages.
                this.Parts.Add(new ProgressProcess(tasks, false, false) { Caption = "Please wait while your computer is being configured.", Label = "Configuring Visual Studio" }.ToWizardPart(this.controller));
            }

            /// <summary>
            /// Adds a page that receives the whole process, so it can work with the applications
            /// that block configuration.
            /// </summary>
            public void SomeLockingProcesses()
            {
                this.Parts.Add(new CloseAppsPage(this.controller, this.vsxProcess));
            }

            /// <summary>
            /// The error variant of the prerequisite page: true selects the error icon.
            /// </summary>
            public void MissingPrerequisite(string message)
            {
                this.Parts.Add(this.CreatePrerequisitePage(message, true));
            }

            /// <summary>
            /// Appends a task to the list that Summary later wraps. Tasks are kept in the order
            /// they are added.
            /// </summary>
            public void AddTask(IProgressTask task)
            {
                this.tasks.Add(task);
            }

            /// <summary>
            /// Shared factory for the two prerequisite pages. For example, error = true gives
            /// SystemIcons.Error and passes true as the page's error flag, while false gives
            /// SystemIcons.Warning. Both variants use the same caption and label.
            /// </summary>
            private IWizardPart CreatePrerequisitePage(string message, bool error)
            {
                return new MessagePage(this.controller, message, error ? SystemIcons.Error : SystemIcons.Warning, error, true, true) { Caption = "Cannot install PostSharp Tools for Visual Studio", Label = "Prerequisites" };
            }
            /// <summary>
            /// The builder's parent-change hook, handed to its ThreadAffine aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerTargetMethod(100665214)]
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual void OnParentChanged() { threadAffineAspect.OnParentChanged();  }

            /// <summary>
            /// Ancestor changes are handled by the Aggregatable aspect, which tracks the builder's
            /// place in the object tree.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual void OnAncestorChanged(global::PostSharp.Patterns.Model.AncestorChangedEventArgs args) { aggregatableAspect.OnAncestorChanged(args); }

            /// <summary>
            /// Core child traversal goes to the Aggregatable aspect. It walks the members marked
            /// Child, such as Parts and tasks.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual bool VisitChildrenCore(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object state) { return aggregatableAspect.VisitChildrenCore(visitor, options, state); }
            /// <summary>
            /// Attaching a child is reported to the ThreadAffine aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerTargetMethod(100665213)]
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual void OnChildAttached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo) { threadAffineAspect.OnChildAttached(child, childInfo);  }

            /// <summary>
            /// Public-level child traversal, also handed to the Aggregatable aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual bool VisitChildren(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object state) { return aggregatableAspect.VisitChildren(visitor, options, state); }
            /// <summary>
            /// Detaching a child goes to the Aggregatable aspect, so the detached object no longer
            /// counts as owned by the builder.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual void OnChildDetached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo) { aggregatableAspect.OnChildDetached(child, childInfo); }

            /// <summary>
            /// IAttachable is implemented by casting the Aggregatable aspect to the same interface.
            /// Attach, detach and deserialization notifications therefore all reach it.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            bool global::PostSharp.Patterns.Model.IAttachable.AttachToParent(RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState) { return ((global::PostSharp.Patterns.Model.IAttachable)(this.aggregatableAspect)).AttachToParent(relationshipInfo, attacher, attacherState); }

            /// <summary>
            /// Detaching from the parent is handled entirely by the aspect. Its boolean result is
            /// passed back unchanged.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            bool global::PostSharp.Patterns.Model.IAttachable.DetachFromParent() { return ((global::PostSharp.Patterns.Model.IAttachable)(this.aggregatableAspect)).DetachFromParent(); }

            /// <summary>
            /// Deserialization notification, handed to the aspect so it can rebuild its
            /// relationships.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            void global::PostSharp.Patterns.Model.IAttachable.OnDeserialization(object caller) { ((global::PostSharp.Patterns.Model.IAttachable)(this.aggregatableAspect)).OnDeserialization(caller); }

            /// <summary>
            /// The parent is stored by the Aggregatable aspect, not by the builder.
            /// </summary>
            object global::PostSharp.Patterns.Model.IAggregatable.Parent
            {
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                get { return ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).Parent; }
            }

            /// <summary>
            /// ParentChanged subscriptions are stored on the aspect. Adding and removing must go
            /// through the same aspect instance to match.
            /// </summary>
            event EventHandler global::PostSharp.Patterns.Model.IAggregatable.ParentChanged
            {
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                add { ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).ParentChanged += value; }

                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                remove { ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).ParentChanged -= value; }
            }

            /// <summary>
            /// AncestorChanged subscriptions are likewise held by the Aggregatable aspect.
            /// </summary>
            event EventHandler<AncestorChangedEventArgs> global::PostSharp.Patterns.Model.IAggregatable.AncestorChanged
            {
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                add { ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).AncestorChanged += value; }

                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                remove { ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).AncestorChanged -= value; }
            }

            /// <summary>
            /// The kind of relationship to the parent, as recorded by the aspect.
            /// </summary>
            global::PostSharp.Patterns.Model.RelationshipKind global::PostSharp.Patterns.Model.IAggregatable.ParentRelationship
            {
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                get { return ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).ParentRelationship; }
            }

            /// <summary>
            /// Interface form of VisitChildren. The two Optional parameters mean callers may omit
            /// options and state.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            bool global::PostSharp.Patterns.Model.IAggregatable.VisitChildren(ChildVisitor visitor, [global::System.Runtime.InteropServices.Optional]  ChildVisitorOptions options, [global::System.Runtime.InteropServices.Optional]  object state) { return ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).VisitChildren(visitor, options, state); }

            /// <summary>
            /// Gives threading code access to the ThreadAffine aspect's ThreadAware implementation.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            [global::PostSharp.Constraints.Internal(AttributeId=-9126100457366996687L)]
            protected virtual ThreadAwareAttribute __GetThreadAwareImpl() { return threadAffineAspect.__GetThreadAwareImpl(); }

            /// <summary>
            /// Passes a new parent concurrency controller to the ThreadAffine aspect, which governs
            /// this builder's threading.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            void global::PostSharp.Patterns.Threading.IThreadAware.OnParentControllerChanged(global::PostSharp.Patterns.Threading.IConcurrencyController parentController) { ((global::PostSharp.Patterns.Threading.IThreadAware)(this.threadAffineAspect)).OnParentControllerChanged(parentController); }

            /// <summary>
            /// The current concurrency controller, as stored by the ThreadAffine aspect.
            /// </summary>
            global::PostSharp.Patterns.Threading.IConcurrencyController global::PostSharp.Patterns.Threading.IThreadAware.ConcurrencyController
            {
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                get { return ((global::PostSharp.Patterns.Threading.IThreadAware)(this.threadAffineAspect)).ConcurrencyController; }
            }

            /// <summary>
            /// The list of progress tasks, marked Child. Reading returns tasksField directly, while
            /// writing is intercepted by the Aggregatable aspect.
            /// </summary>
            [global::PostSharp.Patterns.Model.Child]
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            private AdvisableCollection<global::PostSharp.Settings.Wizard.Progress.IProgressTask> tasks
            {
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                get
                {
                    try
                    {
                        global::PostSharp.Patterns.Collections.AdvisableCollection<global::PostSharp.Settings.Wizard.Progress.IProgressTask> result = this.tasksField;
                        return result;
                    }
                    finally { }
                }
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                set
                {
                    try
                    {
                        // OnSetValue gets the TasksFieldBinding singleton, whose SetValue writes
                        // tasksField, together with the declaration identifier of this property.
                        // The aspect thereby sees every replacement of the child collection.
                        this.aggregatableAspect.OnSetValue<global::PostSharp.Patterns.Collections.AdvisableCollection<global::PostSharp.Settings.Wizard.Progress.IProgressTask>>(global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder.TasksFieldBinding.singleton, value, new PostSharp.Reflection.DeclarationIdentifier((long)(-7454774636875350014L)));
                        return;
                    }
                    finally { }
                }
            }
            /// <summary>
            /// The page list behind Parts. Reading is direct, while writing goes through
            /// PartsFieldAccessBinding.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            private AdvisableCollection<global::PostSharp.Settings.Wizard.IWizardPart> parts
            {
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                get
                {
                    try
                    {
                        global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.IWizardPart> result = this.partsField;
                        return result;
                    }
                    finally { }
                }
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                set
                {
                    try
                    {
                        // Same pattern as the tasks setter. PartsFieldAccessBinding's SetValue
                        // writes partsField, and the identifier matches that binding's
                        // DeclarationIdentifier.
                        this.aggregatableAspect.OnSetValue<global::PostSharp.Patterns.Collections.AdvisableCollection<global::PostSharp.Settings.Wizard.IWizardPart>>(global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder.PartsFieldAccessBinding.singleton, value, new PostSharp.Reflection.DeclarationIdentifier((long)(-7454774636875350013L)));
                        return;
                    }
                    finally { }
                }
            }

            /// <summary>
            /// Unlike the outer class, this calls no base initialization. It only sets up the
            /// builder's own aspects with reason Manual.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual void InitializeAspects()
            {
                this.InitializeAspectsCore(AspectInitializationReason.Manual);
            }
            /// <summary>
            /// Shallow copy followed by aspect re-initialization. The copy then adopts each source
            /// aspect's state through OnCloned, Aggregatable before ThreadAffine.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual object MemberwiseClone()
            {
                global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder result = ((global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder)(base.MemberwiseClone()));
                result.InitializeAspectsCore(AspectInitializationReason.Clone);
                result.aggregatableAspect.OnCloned(this.aggregatableAspect);
                result.threadAffineAspect.OnCloned(this.threadAffineAspect);
                return result;
            }
            /// <summary>
            /// Construction-complete hook. The Aggregatable aspect runs before the ThreadAffine
            /// aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual void OnInstanceConstructed()
            {
                this.aggregatableAspect.OnInstanceConstructed();
                this.threadAffineAspect.OnInstanceConstructed();
            }
            /// <summary>
            /// Prepares the shared aspect instances in VsxProcessBuilderAspects before the
            /// constructor copies them into fields.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            static VsxProcessBuilder()
            {
                VsxProcessBuilderAspects.Initialize();
            }

            /// <summary>
            /// Each aspect field is filled from VsxProcessBuilderAspects only if it is still null,
            /// and aspects are initialized before any field is set. The two collections are
            /// assigned through their setters, so the Aggregatable aspect registers them as
            /// children. OnInstanceConstructed runs only when __depth.IsZero, so it fires once per
            /// construction and not at each level of a constructor chain.
            /// </summary>
            protected VsxProcessBuilder(global::PostSharp.Settings.Vsx.WpfVsxProcess vsxProcess, global::PostSharp.Settings.Wizard.IWizardController controller, global::PostSharp.Aspects.ConstructorDepth __depth) { if (aggregatableAspect == null) { aggregatableAspect = VsxProcessBuilderAspects.AggregatableAspect; } if (threadAffineAspect == null) { threadAffineAspect = VsxProcessBuilderAspects.ThreadAffineAspect; } this.InitializeAspectsCore(global::PostSharp.Aspects.Advices.AspectInitializationReason.Constructor); this.vsxProcess = vsxProcess ; this.controller = controller ; this.Parts = new AdvisableCollection<PostSharp.Settings.Wizard.IWizardPart>() ; this.tasks = new AdvisableCollection<PostSharp.Settings.Wizard.Progress.IProgressTask>() ; if (__depth.IsZero) { this.OnInstanceConstructed();  } }
            /// <summary>
            /// A location binding over partsField. GetValue and SetValue read and write the field
            /// of the builder passed in as instance.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            internal sealed class PartsFieldBinding : global::PostSharp.Aspects.Internals.LocationBinding<PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.IWizardPart>>
            {
                public static global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder.PartsFieldBinding singleton;

                private PartsFieldBinding()
                {
                }
                public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier
                {
                    get { return new PostSharp.Reflection.DeclarationIdentifier((long)(-7454774636875350013L)); }
                }

                private static global::PostSharp.Reflection.LocationInfo locationInfo;

                public override global::PostSharp.Reflection.LocationInfo LocationInfo
                {
                    get { return locationInfo; }
                }

                /// <summary>
                /// Casts the boxed instance back to the builder and reads the field directly,
                /// bypassing the parts property and its aspect call.
                /// </summary>
                public override global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.IWizardPart> GetValue(ref object instance, global::PostSharp.Aspects.Arguments index, object aspectArgs) { return ((global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder)(instance)).partsField; }

                /// <summary>
                /// Writes the field directly. Going through the setter would call the aspect again.
                /// </summary>
                public override void SetValue(ref object instance, global::PostSharp.Aspects.Arguments index, global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.IWizardPart> value, object aspectArgs) { ((global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder)(instance)).partsField = value; }
            }
            /// <summary>
            /// A binding for the tasks location. Its static constructor resolves the property's
            /// accessors by reflection and creates the singleton.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            internal sealed class TasksPropertyBinding : global::PostSharp.Aspects.Internals.LocationBinding<PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.Progress.IProgressTask>>
            {
                public static global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder.TasksPropertyBinding singleton;

                private TasksPropertyBinding()
                {
                }
                /// <summary>
                /// Looks up the non-public instance accessors get_tasks and set_tasks to build the
                /// LocationInfo. The empty type array picks the parameterless getter, and the
                /// one-element array picks the setter that takes the collection.
                /// </summary>
                static TasksPropertyBinding()
                {
                    locationInfo = global::PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder), typeof(global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder).GetMethod("get_tasks", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] {
    }
    , null), typeof(global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder).GetMethod("set_tasks", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] {
        typeof(global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.Progress.IProgressTask>)
    }
    , null));
                    // The singleton is created after locationInfo, so LocationInfo is already set
                    // when the instance is first used.
                    singleton = new global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder.TasksPropertyBinding();
                }
                /// <summary>
                /// Returns the same identifier that the tasks setter passes to OnSetValue.
                /// </summary>
                public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier
                {
                    get { return new PostSharp.Reflection.DeclarationIdentifier((long)(-7454774636875350014L)); }
                }

                private static global::PostSharp.Reflection.LocationInfo locationInfo;

                public override global::PostSharp.Reflection.LocationInfo LocationInfo
                {
                    get { return locationInfo; }
                }

                /// <summary>
                /// Reads tasksField straight from the builder instance.
                /// </summary>
                public override global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.Progress.IProgressTask> GetValue(ref object instance, global::PostSharp.Aspects.Arguments index, object aspectArgs) { global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.Progress.IProgressTask> result = ((global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder)(instance)).tasksField; return result; }

                /// <summary>
                /// Writes tasksField without going through the intercepted setter.
                /// </summary>
                public override void SetValue(ref object instance, global::PostSharp.Aspects.Arguments index, global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.Progress.IProgressTask> value, object aspectArgs) { ((global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder)(instance)).tasksField = value; }
            }
            /// <summary>
            /// The binding that the tasks setter actually passes to the Aggregatable aspect. The
            /// aspect's final write lands in tasksField through SetValue below.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            internal sealed class TasksFieldBinding : global::PostSharp.Aspects.Internals.LocationBinding<PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.Progress.IProgressTask>>
            {
                public static global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder.TasksFieldBinding singleton;

                private TasksFieldBinding()
                {
                }
                static TasksFieldBinding()
                {
                    // Resolves get_tasks and set_tasks by reflection, the same way as
                    // TasksPropertyBinding, so the aspect's LocationInfo describes the tasks
                    // property.
                    locationInfo = global::PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder), typeof(global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder).GetMethod("get_tasks", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] {
    }
    , null), typeof(global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder).GetMethod("set_tasks", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] {
        typeof(global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.Progress.IProgressTask>)
    }
    , null));
                    // Created in the static constructor, so the singleton exists before any tasks
                    // setter call references it.
                    singleton = new TasksFieldBinding();
                }
                /// <summary>
                /// Matches the identifier that the tasks setter passes along with this binding.
                /// </summary>
                public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier
                {
                    get { return new PostSharp.Reflection.DeclarationIdentifier((long)(-7454774636875350014L)); }
                }

                private static global::PostSharp.Reflection.LocationInfo locationInfo;

                public override global::PostSharp.Reflection.LocationInfo LocationInfo
                {
                    get { return locationInfo; }
                }

                /// <summary>
                /// Reads the raw field. Reading the property would work too, since its getter is
                /// not intercepted.
                /// </summary>
                public override global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.Progress.IProgressTask> GetValue(ref object instance, global::PostSharp.Aspects.Arguments index, object aspectArgs) { global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.Progress.IProgressTask> result = ((PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder)(instance)).tasksField; return result; }
                /// <summary>
                /// Writes the raw field. Calling the tasks setter here would loop back into the
                /// aspect.
                /// </summary>
                public override void SetValue(ref object instance, global::PostSharp.Aspects.Arguments index, global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.Progress.IProgressTask> value, object aspectArgs) { ((global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder)(instance)).tasksField = value; }
            }
            /// <summary>
            /// The binding that the parts setter passes to the Aggregatable aspect. It resolves the
            /// parts accessors and reads and writes partsField.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            internal sealed class PartsFieldAccessBinding : global::PostSharp.Aspects.Internals.LocationBinding<PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.IWizardPart>>
            {
                public static global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder.PartsFieldAccessBinding singleton;

                private PartsFieldAccessBinding()
                {
                }
                static PartsFieldAccessBinding()
                {
                    // Finds get_parts with no parameters and set_parts with one
                    // AdvisableCollection parameter, both non-public instance methods.
                    locationInfo = global::PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder), typeof(global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder).GetMethod("get_parts", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] {
    }
    , null), typeof(global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder).GetMethod("set_parts", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] {
        typeof(global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.IWizardPart>)
    }
    , null));
                    // The singleton is published after locationInfo has been set.
                    singleton = new PartsFieldAccessBinding();
                }
                /// <summary>
                /// The same identifier as the parts setter's OnSetValue call and as
                /// PartsFieldBinding.
                /// </summary>
                public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier
                {
                    get { return new PostSharp.Reflection.DeclarationIdentifier((long)(-7454774636875350013L)); }
                }

                private static global::PostSharp.Reflection.LocationInfo locationInfo;

                public override global::PostSharp.Reflection.LocationInfo LocationInfo
                {
                    get { return locationInfo; }
                }

                /// <summary>
                /// Reads partsField directly from the builder passed in.
                /// </summary>
                public override global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.IWizardPart> GetValue(ref object instance, global::PostSharp.Aspects.Arguments index, object aspectArgs) { global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.IWizardPart> result = ((global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder)(instance)).partsField; return result; }
                /// <summary>
                /// Writes partsField directly, completing an assignment that the aspect has already
                /// seen.
                /// </summary>
                public override void SetValue(ref object instance, global::PostSharp.Aspects.Arguments index, global::PostSharp.Patterns.Collections.AdvisableCollection<PostSharp.Settings.Wizard.IWizardPart> value, object aspectArgs) { ((global::PostSharp.Settings.Vsx.WpfVsxProcess.VsxProcessBuilder)(instance)).partsField = value; }
            }
        }
    }
}

namespace PostSharp.Settings.Vsx
{

    internal partial class WpfVsxProcess
    {
        [global::PostSharp.Patterns.Threading.Immutable]
        [global::PostSharp.Aspects.Internals.HasOnInstanceConstructed]
        private partial class OpenWelcomeWebPageTask : global::PostSharp.Settings.Wizard.Progress.IProgressTask, global::PostSharp.Settings.Wizard.Progress.IHideable, global::PostSharp.Patterns.Model.IAttachable, global::PostSharp.Patterns.Threading.IImmutable
        {
            /// <summary>
            /// The version found when the task was created. Null, meaning nothing recorded, selects
            /// the after-install welcome URL unless the page was already shown.
            /// </summary>
            [global::PostSharp.Patterns.Model.Reference]
            private readonly global::System.Version currentInstalledVersion;

            /// <summary>
            /// The raw PropertyChanged delegate chain. It is changed only through the
            /// compare-and-swap loops in AddPropertyChangedHandler and
            /// RemovePropertyChangedHandler.
            /// </summary>
            private System.ComponentModel.PropertyChangedEventHandler propertyChangedHandlers;

            /// <summary>
            /// The Immutable aspect. PropertyChanged add and remove requests go through its
            /// OnSynchronizedEventAdd and OnSynchronizedEventRemove.
            /// </summary>
            [NonSerialized]
            private global::PostSharp.Patterns.Threading.ImmutableAttribute immutableAspect;

            /// <summary>
            /// The Aggregatable aspect, which handles parent and child relationships for this task.
            /// </summary>
            [NonSerialized]
            private global::PostSharp.Patterns.Model.AggregatableAttribute aggregatableAspect;
            /// <summary>
            /// The broker that PropertyChangedBinding uses to add and remove handlers. It wraps
            /// each handler in a PropertyChangedInterceptor.
            /// </summary>
            private global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask.PropertyChangedEventBroker propertyChangedBroker;

            /// <summary>
            /// Always true, so the task runs without being listed as a visible step.
            /// </summary>
            public bool IsHidden
            {
                get
                {
                    return true;
                }
            }

            /// <summary>
            /// A fixed caption for the task.
            /// </summary>
            public string Caption
            {
                get
                {
                    return "Open welcome webpage.";
                }
            }

            /// <summary>
            /// Always false, so the task is reported as short-running.
            /// </summary>
            public bool IsLongRunning
            {
                get
                {
                    return false;
                }
            }
            /// <summary>
            /// Subscriptions are not stored here directly. Each add or remove builds interception
            /// arguments and passes them to the Immutable aspect, which reaches the broker through
            /// PropertyChangedBinding.
            /// </summary>
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
            {
                [global::PostSharp.Aspects.Internals.DebuggerTargetMethod(100665284)]
                add
                {
                    try
                    {
                        // The args carry this instance, no extra arguments, and the handler being
                        // added.
                        global::PostSharp.Aspects.Internals.EventInterceptionArgsImpl args = new global::PostSharp.Aspects.Internals.EventInterceptionArgsImpl(this, global::PostSharp.Aspects.Arguments.Empty, value);
                        // The binding tells the aspect how to apply the change, through
                        // PropertyChangedBinding.AddHandler on the broker.
                        args.TypedBinding = global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask.PropertyChangedBinding.singleton;
                        immutableAspect.OnSynchronizedEventAdd(args);
                        return;
                    }
                    finally { }
                }
                [global::PostSharp.Aspects.Internals.DebuggerTargetMethod(100665285)]
                remove
                {
                    try
                    {
                        // Mirrors add. The same binding's RemoveHandler takes the handler off the
                        // broker.
                        global::PostSharp.Aspects.Internals.EventInterceptionArgsImpl args = new global::PostSharp.Aspects.Internals.EventInterceptionArgsImpl(this, global::PostSharp.Aspects.Arguments.Empty, value);
                        args.TypedBinding = global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask.PropertyChangedBinding.singleton;
                        immutableAspect.OnSynchronizedEventRemove(args);
                        return;
                    }
                    finally { }
                }
            }

            /// <summary>
            /// Runs synchronously and returns a task that is already complete. It reads the user's
            /// license type, opens the welcome page once, and records that the page was shown.
            /// </summary>
            public System.Threading.Tasks.Task Execute(global::PostSharp.Settings.Wizard.Progress.IProgressTaskObserver observer, System.Threading.CancellationToken cancellationToken)
            {
                SharedUserLicenseManager manager = new SharedUserLicenseManager();
                // Licenses are loaded before asking for the reported type, which is derived from
                // them.
                manager.LoadUserLicenses();
                ReportedLicenseType reportedLicenseType = manager.GetReportedLicenseType();
                // The upgrade URL is chosen when the page has already been shown or a version is
                // known. For example, a first install with the flag false and a null version opens
                // the after-install URL. The query is "license=" plus the lowercased enum name, so
                // a value named Xyz gives "license=xyz", followed by "&interests=" and the encoded
                // list.
                WebBrowser.OpenUrl(UserSettings.WelcomePageDisplayed || this.currentInstalledVersion != null ? Links.WelcomeAfterUpgrade : Links.WelcomeAfterInstall, "Install", "license=" + reportedLicenseType.ToString().ToLowerInvariant() + "&interests=" + WpfVsxProcess.OpenWelcomeWebPageTask.GetAreasOfInterest());
                // Set after opening, so any later run takes the upgrade URL, even when the version
                // is null.
                UserSettings.WelcomePageDisplayed = true;
                // Task.FromResult(0) gives an already completed task; there is no asynchronous
                // work to await.
                return Task.FromResult(0);
            }

            /// <summary>
            /// Turns the areas of interest into a query-string value.
            /// </summary>
            private static string GetAreasOfInterest()
            {
                // Commas are encoded as %2C, so a list such as "a,b" is sent as "a%2Cb" inside the
                // single interests parameter.
                return new AreasOfInterestSet().ToString().Replace(",", "%2C");
            }

            /// <summary>
            /// Called by PropertyChangedInterceptor for each raised event. It passes the handler,
            /// sender and arguments on to InvokePropertyChangedHandler.
            /// </summary>
            private void OnPropertyChangedHandlerInvoked(System.Delegate handler, object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                this.InvokePropertyChangedHandler(handler, sender, e);
            }

            /// <summary>
            /// Child traversal for the task, handled by the Aggregatable aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual bool VisitChildren(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object state) { return aggregatableAspect.VisitChildren(visitor, options, state); }
            /// <summary>
            /// Child attachment is reported to the Immutable aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            [global::PostSharp.Aspects.Internals.DebuggerTargetMethod(100665278)]
            protected virtual void OnChildAttached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo) { immutableAspect.OnChildAttached(child, childInfo);  }

            /// <summary>
            /// Child detachment is handled by the Aggregatable aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual void OnChildDetached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo) { aggregatableAspect.OnChildDetached(child, childInfo); }

            /// <summary>
            /// Ancestor changes go to the Aggregatable aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual void OnAncestorChanged(global::PostSharp.Patterns.Model.AncestorChangedEventArgs args) { aggregatableAspect.OnAncestorChanged(args); }
            /// <summary>
            /// Parent changes go to the Immutable aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerTargetMethod(100665280)]
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual void OnParentChanged() { immutableAspect.OnParentChanged();  }

            /// <summary>
            /// Core child traversal, handled by the Aggregatable aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual bool VisitChildrenCore(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object state) { return aggregatableAspect.VisitChildrenCore(visitor, options, state); }
            /// <summary>
            /// IAttachable calls go to the Aggregatable aspect cast to that interface, and its
            /// result is returned unchanged.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            bool global::PostSharp.Patterns.Model.IAttachable.AttachToParent(RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState) { return ((global::PostSharp.Patterns.Model.IAttachable)(this.aggregatableAspect)).AttachToParent(relationshipInfo, attacher, attacherState); }

            /// <summary>
            /// Detaching from the parent is decided by the Aggregatable aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            bool global::PostSharp.Patterns.Model.IAttachable.DetachFromParent() { return ((global::PostSharp.Patterns.Model.IAttachable)(this.aggregatableAspect)).DetachFromParent(); }

            /// <summary>
            /// Deserialization notice, handed to the Aggregatable aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            void global::PostSharp.Patterns.Model.IAttachable.OnDeserialization(object caller) { ((global::PostSharp.Patterns.Model.IAttachable)(this.aggregatableAspect)).OnDeserialization(caller); }

            /// <summary>
            /// The parent as recorded by the Aggregatable aspect.
            /// </summary>
            object global::PostSharp.Patterns.Model.IAggregatable.Parent
            {
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                get { return ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).Parent; }
            }

            /// <summary>
            /// ParentChanged subscriptions live on the Aggregatable aspect.
            /// </summary>
            event EventHandler global::PostSharp.Patterns.Model.IAggregatable.ParentChanged
            {
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                add { ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).ParentChanged += value; }

                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                remove { ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).ParentChanged -= value; }
            }

            /// <summary>
            /// AncestorChanged subscriptions live on the Aggregatable aspect.
            /// </summary>
            event EventHandler<AncestorChangedEventArgs> global::PostSharp.Patterns.Model.IAggregatable.AncestorChanged
            {
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                add { ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).AncestorChanged += value; }

                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                remove { ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).AncestorChanged -= value; }
            }

            /// <summary>
            /// The relationship kind comes from the Aggregatable aspect.
            /// </summary>
            global::PostSharp.Patterns.Model.RelationshipKind global::PostSharp.Patterns.Model.IAggregatable.ParentRelationship
            {
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                get { return ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).ParentRelationship; }
            }

            /// <summary>
            /// Interface form of VisitChildren. Options and state are optional.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            bool global::PostSharp.Patterns.Model.IAggregatable.VisitChildren(ChildVisitor visitor, [global::System.Runtime.InteropServices.Optional]  ChildVisitorOptions options, [global::System.Runtime.InteropServices.Optional]  object state) { return ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).VisitChildren(visitor, options, state); }

            /// <summary>
            /// Threading code gets its ThreadAware implementation from the Immutable aspect, not
            /// from a ThreadAffine aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            [global::PostSharp.Constraints.Internal(AttributeId=-9126100457366996687L)]
            protected virtual ThreadAwareAttribute __GetThreadAwareImpl() { return immutableAspect.__GetThreadAwareImpl(); }

            /// <summary>
            /// Concurrency controller changes are handed to the Immutable aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            void global::PostSharp.Patterns.Threading.IThreadAware.OnParentControllerChanged(global::PostSharp.Patterns.Threading.IConcurrencyController parentController) { ((global::PostSharp.Patterns.Threading.IThreadAware)(this.immutableAspect)).OnParentControllerChanged(parentController); }

            /// <summary>
            /// The concurrency controller currently held by the Immutable aspect.
            /// </summary>
            global::PostSharp.Patterns.Threading.IConcurrencyController global::PostSharp.Patterns.Threading.IThreadAware.ConcurrencyController
            {
                [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
                get { return ((global::PostSharp.Patterns.Threading.IThreadAware)(this.immutableAspect)).ConcurrencyController; }
            }
            /// <summary>
            /// Adds a handler without a lock. The loop retries until CompareExchange confirms that
            /// the field still held the chain the new one was built from, so two concurrent adds
            /// cannot overwrite each other.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerSourceMethod(100665257)]
            private void AddPropertyChangedHandler(System.ComponentModel.PropertyChangedEventHandler value)
            {
                System.ComponentModel.PropertyChangedEventHandler eventDelegate = propertyChangedHandlers;
                System.ComponentModel.PropertyChangedEventHandler beforeDelegate;
                do
                {
                    beforeDelegate = eventDelegate;
                    // Delegate.Combine returns a new chain. When beforeDelegate is null, the
                    // result is just value.
                    System.ComponentModel.PropertyChangedEventHandler afterDelegate = ((System.ComponentModel.PropertyChangedEventHandler)(System.Delegate)System.Delegate.Combine((System.Delegate)beforeDelegate, (System.Delegate)value));
                    // Writes afterDelegate only if the field still equals beforeDelegate.
                    // Otherwise it returns the newer chain, and the loop rebuilds from that.
                    eventDelegate = System.Threading.Interlocked.CompareExchange(ref propertyChangedHandlers, afterDelegate, beforeDelegate);
                }
                while ((object)eventDelegate != (object)beforeDelegate);
            }
            /// <summary>
            /// Lock-free removal with the same retry pattern. Delegate.Remove takes off the last
            /// matching occurrence, leaves the chain unchanged when there is no match, and yields
            /// null when the last handler is removed.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerSourceMethod(100665258)]
            private void RemovePropertyChangedHandler(System.ComponentModel.PropertyChangedEventHandler value)
            {
                System.ComponentModel.PropertyChangedEventHandler eventDelegate = propertyChangedHandlers;
                System.ComponentModel.PropertyChangedEventHandler beforeDelegate;
                do
                {
                    beforeDelegate = eventDelegate;
                    // Builds the reduced chain from the snapshot, so a handler added concurrently
                    // is not lost once the loop retries.
                    System.ComponentModel.PropertyChangedEventHandler afterDelegate = ((System.ComponentModel.PropertyChangedEventHandler)(System.Delegate)System.Delegate.Remove((System.Delegate)beforeDelegate, (System.Delegate)value));
                    eventDelegate = System.Threading.Interlocked.CompareExchange(ref propertyChangedHandlers, afterDelegate, beforeDelegate);
                }
                while ((object)eventDelegate != (object)beforeDelegate);
            }
            /// <summary>
            /// Calls one handler with the original sender and event arguments.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerSourceMethod(100665297)]
            private void InvokePropertyChangedHandler(System.Delegate handler, object sender, System.ComponentModel.PropertyChangedEventArgs e) { ((System.ComponentModel.PropertyChangedEventHandler)(object)handler).Invoke(sender, e); }

            /// <summary>
            /// Manual re-initialization of this task's aspects. There is no base call.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual void InitializeAspects()
            {
                this.InitializeAspectsCore(AspectInitializationReason.Manual);
            }
            /// <summary>
            /// Shallow copy, then re-initialization with reason Clone. The Aggregatable aspect and
            /// then the Immutable aspect each take over the source aspect's state through OnCloned.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual object MemberwiseClone()
            {
                global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask result = ((global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask)(base.MemberwiseClone()));
                result.InitializeAspectsCore(AspectInitializationReason.Clone);
                result.aggregatableAspect.OnCloned(this.aggregatableAspect);
                result.immutableAspect.OnCloned(this.immutableAspect);
                return result;
            }
            /// <summary>
            /// Construction-complete hook. The Aggregatable aspect runs before the Immutable
            /// aspect.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            protected virtual void OnInstanceConstructed()
            {
                this.aggregatableAspect.OnInstanceConstructed();
                this.immutableAspect.OnInstanceConstructed();
            }
            /// <summary>
            /// Prepares the shared aspect instances in OpenWelcomeWebPageTaskAspects before the
            /// constructor reads them.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            static OpenWelcomeWebPageTask()
            {
                OpenWelcomeWebPageTaskAspects.Initialize();
            }

            /// <summary>
            /// Fills each aspect field from OpenWelcomeWebPageTaskAspects only if it is empty, and
            /// initializes aspects before storing the version. OnInstanceConstructed runs only when
            /// __depth.IsZero, once per construction.
            /// </summary>
            protected OpenWelcomeWebPageTask(global::System.Version currentInstalledVersion, global::PostSharp.Aspects.ConstructorDepth __depth) { if (aggregatableAspect == null) { aggregatableAspect = OpenWelcomeWebPageTaskAspects.AggregatableAspect; } if (immutableAspect == null) { immutableAspect = OpenWelcomeWebPageTaskAspects.ImmutableAspect; } this.InitializeAspectsCore(global::PostSharp.Aspects.Advices.AspectInitializationReason.Constructor); this.currentInstalledVersion = currentInstalledVersion ; if (__depth.IsZero) { this.OnInstanceConstructed();  } }
            /// <summary>
            /// The broker that holds PropertyChanged subscribers. For every handler it receives, it
            /// creates a PropertyChangedInterceptor bound to this task.
            /// </summary>
            internal sealed class PropertyChangedEventBroker : global::PostSharp.Aspects.Internals.SafeEventBroker
            {
                public PropertyChangedEventBroker(object instance) :  base(instance)
                {
                }
                /// <summary>
                /// Each handler gets its own interceptor, which carries the task instance and that
                /// handler.
                /// </summary>
                protected override PostSharp.Aspects.Internals.EventInterceptor CreateInterceptor(global::System.Delegate handler) { return new global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask.PropertyChangedInterceptor(this.Instance, handler); }
            }
            /// <summary>
            /// Sits between the task's raw delegate chain and one subscriber. Subscribe puts its
            /// Intercept method into the chain, and raising the event then runs the subscriber
            /// through the task.
            /// </summary>
            internal sealed class PropertyChangedInterceptor : global::PostSharp.Aspects.Internals.EventInterceptor
            {
                public PropertyChangedInterceptor(object instance, global::System.Delegate handler) :  base(instance, handler)
                {
                }
                /// <summary>
                /// Unpacks sender and event arguments from the Arguments object and calls the
                /// task's OnPropertyChangedHandlerInvoked with the original handler. The return
                /// value is always null.
                /// </summary>
                private object OnHandlerInvoked(global::System.Delegate handler, global::PostSharp.Aspects.Arguments arguments) { global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask task = ((global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask)(this.Instance)); task.OnPropertyChangedHandlerInvoked(handler, ((PostSharp.Aspects.Internals.Arguments<object, global::System.ComponentModel.PropertyChangedEventArgs>)(object)(arguments)).Arg0, ((PostSharp.Aspects.Internals.Arguments<object, global::System.ComponentModel.PropertyChangedEventArgs>)(object)(arguments)).Arg1); return null; }
                /// <summary>
                /// This is the delegate actually stored in propertyChangedHandlers. It packs sender
                /// and e into an Arguments object for OnHandlerInvoked.
                /// </summary>
                [global::PostSharp.Aspects.Internals.DebuggerTargetMethod(100665286)]
                private void Intercept(object sender, System.ComponentModel.PropertyChangedEventArgs e)
                {
                    try
                    {
                        PostSharp.Aspects.Internals.Arguments<object, System.ComponentModel.PropertyChangedEventArgs> arguments = new PostSharp.Aspects.Internals.Arguments<object, System.ComponentModel.PropertyChangedEventArgs>();
                        arguments.Arg0 = sender;
                        arguments.Arg1 = e;
                        OnHandlerInvoked(this.Handler, arguments);
                    }
                    finally { }
                }
                /// <summary>
                /// Adds a new delegate for Intercept through the lock-free add path.
                /// </summary>
                public override void Subscribe()
                {
                    ((global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask)(this.Instance)).AddPropertyChangedHandler(new global::System.ComponentModel.PropertyChangedEventHandler(this.Intercept));
                }
                /// <summary>
                /// Removes a new delegate for the same Intercept method. Delegates with the same
                /// target and method compare equal, so Delegate.Remove finds the one that Subscribe
                /// added.
                /// </summary>
                public override void Unsubscribe()
                {
                    ((global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask)(this.Instance)).RemovePropertyChangedHandler(new global::System.ComponentModel.PropertyChangedEventHandler(this.Intercept));
                }
            }
            /// <summary>
            /// Connects the Immutable aspect's event interception to this task. Add and remove go
            /// through the broker, and invoke calls the handler directly.
            /// </summary>
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            internal sealed class PropertyChangedBinding : PostSharp.Aspects.Internals.EventBinding
            {
                private PropertyChangedBinding()
                {
                }
                /// <summary>
                /// Created when the field is initialized, so it exists whenever the event accessors
                /// set args.TypedBinding.
                /// </summary>
                public static global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask.PropertyChangedBinding singleton = new global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask.PropertyChangedBinding();
                /// <summary>
                /// Casts the boxed instance to the task and registers the handler with its broker.
                /// </summary>
                public override void AddHandler(ref object instance, global::System.Delegate handler, object aspectArgs) { ((global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask)(instance)).propertyChangedBroker.AddHandler((global::System.ComponentModel.PropertyChangedEventHandler)(object)handler); }
                /// <summary>
                /// Removes the handler through the same broker that registered it.
                /// </summary>
                public override void RemoveHandler(ref object instance, global::System.Delegate handler, object aspectArgs) { ((global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask)(instance)).propertyChangedBroker.RemoveHandler((global::System.ComponentModel.PropertyChangedEventHandler)(object)handler); }
                /// <summary>
                /// Invokes the handler directly with sender and event arguments taken from the
                /// Arguments object, without an interceptor, and returns null.
                /// </summary>
                public override object InvokeHandler(ref object instance, global::System.Delegate handler, global::PostSharp.Aspects.Arguments arguments, object aspectArgs) { global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask task = ((global::PostSharp.Settings.Vsx.WpfVsxProcess.OpenWelcomeWebPageTask)(instance)); task.InvokePropertyChangedHandler(((global::System.ComponentModel.PropertyChangedEventHandler)(object)handler), ((PostSharp.Aspects.Internals.Arguments<object, global::System.ComponentModel.PropertyChangedEventArgs>)(object)(arguments)).Arg0, ((PostSharp.Aspects.Internals.Arguments<object, global::System.ComponentModel.PropertyChangedEventArgs>)(object)(arguments)).Arg1); return null; }
            }
        }
    }
}
#pragma warning restore
