/*
 * Binds an event-level aspect to its target event. The constructor keeps the resolved reflection
 * object as an EventInfo, and InitializeAspect passes it to the aspect's build-time initializer
 * when one is implemented. Validate adds a signature check on top of the base checks. It reads the
 * event's delegate type and validates the return type and every parameter type of that delegate's
 * Invoke method, stopping at the first one rejected.
 */
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    public abstract class EventLevelAspectWeaverInstance : AspectWeaverInstance
    {
        #region Fields

        private EventInfo targetReflectionEvent;

        #endregion

        protected EventLevelAspectWeaverInstance(EventLevelAspectWeaver aspectWeaver,
            AspectInstanceInfo aspectInstanceInfo)
            : base(aspectWeaver, aspectInstanceInfo)
        {
            // A target reflection object of another kind fails this cast with an
            // InvalidCastException when the instance is constructed.
            this.targetReflectionEvent = (EventInfo)this.TargetReflectionObject;
        }

        #region Properties

        public EventInfo TargetReflectionEvent
        {
            get { return this.targetReflectionEvent; }
        }

        public override void InitializeAspect()
        {
            base.InitializeAspect();

            // Initialize the aspect.
            IEventLevelAspectBuildSemantics buildSemantics = this.Aspect as IEventLevelAspectBuildSemantics;
            // The initializer runs only for aspects implementing the event-level build-semantics
            // interface, and it is routed through ExecuteUserCode with the aspect type.
            if (buildSemantics != null)
                this.AspectWeaver.ExecuteUserCode(this.AspectWeaver.AspectType,
                                            delegate()
                                                {
                                                    buildSemantics.CompileTimeInitialize(
                                                        this.TargetReflectionEvent, null);
                                                });
        }

        public override bool Validate()
        {
            // If the base checks fail, false is returned before any signature is inspected.
            if (!base.Validate())
                return false;

            // The target element has to be an EventDeclaration here, or the cast throws.
            EventDeclaration eventDeclaration = (EventDeclaration)this.TargetElement;

            // addMethod holds the Invoke method of the event's delegate type definition, and its
            // signature is the handler signature. Example: for an event of type EventHandler,
            // Invoke(object, EventArgs) returns void, so void, object and EventArgs are validated
            // in that order.
            IMethod addMethod = eventDeclaration.EventType.GetTypeDefinition().Methods.GetOneByName("Invoke");

            if (!this.ValidateTargetTypeSignature(addMethod.ReturnType))
                return false;

            for (int i = 0; i < addMethod.ParameterCount; i++)
            {
                if (!this.ValidateTargetTypeSignature(addMethod.GetParameterType(i)))
                    return false;
            }

            return true;
        }

        #endregion

        public IEventLevelAspect EventLevelAspect
        {
            get { return (IEventLevelAspect)this.Aspect; }
        }



    }
}
