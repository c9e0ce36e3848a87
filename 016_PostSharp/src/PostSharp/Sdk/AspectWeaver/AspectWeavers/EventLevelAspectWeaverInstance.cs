/*
 * Holds the state of one event-level aspect instance while weaving. The constructor casts the
 * base's reflection object to EventInfo and stores it through a private setter, so it is fixed
 * after construction. InitializeAspect runs base initialization and, for aspects with build
 * semantics, gives BuildSemanticsTask a delegate that calls CompileTimeInitialize with that event.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using System.Reflection;
namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    public abstract class EventLevelAspectWeaverInstance : AspectWeaverInstance
    {
        /// <summary>
        /// Written only through the private setter, which is called just once, in the constructor.
        /// </summary>
        private EventInfo targetReflectionEvent;

        /// <summary>
        /// Initializes a new <see cref="EventLevelAspectWeaverInstance"/>.
        /// </summary>
        protected EventLevelAspectWeaverInstance(EventLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
          : base(aspectWeaver, aspectInstanceInfo)
        {
            // A reflection object that is not an EventInfo throws InvalidCastException at
            // construction; null is stored as is.
            this.TargetReflectionEvent = (EventInfo)this.TargetReflectionObject;
        }

        public EventInfo TargetReflectionEvent
        {
            get { return this.targetReflectionEvent; }
            private set { this.targetReflectionEvent = value; }
        }

        /// <summary>
        /// Called before <see cref="ProvideAspectTransformations"/>.
        /// </summary>
        public override void InitializeAspect()
        {
            // Base initialization completes before the compile-time hook is handed over.
            base.InitializeAspect();

            // Aspects not implementing IEventLevelAspectBuildSemantics get null from the as-cast
            // and skip the hook.
            IEventLevelAspectBuildSemantics aspectBuildSemantics = this.Aspect as IEventLevelAspectBuildSemantics;
            if (aspectBuildSemantics != null)
                this.AspectWeaver.BuildSemanticsTask(this.AspectWeaver.AspectType, delegate
                {
                    // The property is read when the delegate runs, but it holds the same value set
                    // in the constructor.
                    aspectBuildSemantics.CompileTimeInitialize(this.TargetReflectionEvent, null);
                });
        }

        /// <summary>
        /// Gets the <see cref="IEventLevelAspect"/> of the current aspect instance (shortcut for
        /// <see cref="AspectWeaverInstance.Aspect"/>).
        /// </summary>
        public IEventLevelAspect EventLevelAspect
        {
            // Direct cast, so it throws if the aspect does not implement IEventLevelAspect.
            get { return (IEventLevelAspect)this.Aspect; }
        }

    }
}
