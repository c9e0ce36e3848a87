/*
 * Base for weavers whose aspects target events. It builds EventInfo reflection objects, multicasts
 * to events, returns IEventLevelAspect.RuntimeInitialize as the runtime initialization method, and
 * rejects with LA0099 any aspect instance whose target is not an EventDeclaration.
 */
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;

#region using
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility.Configuration;
#endregion

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    public abstract class EventLevelAspectWeaver : AspectWeaver
    {
        protected EventLevelAspectWeaver(AspectConfigurationAttribute defaultConfiguration)
            : base(defaultConfiguration, ReflectionObjectBuilder.EventInfo, MulticastTargets.Event)
        {

        }

        internal override MethodDefDeclaration GetRuntimeInitializeMethod()
        {
            ModuleDeclaration module = this.Module;
            // The lookup goes through module.Cache.GetItem, so the resolved definition is kept
            // with the module.
            return module.Cache.GetItem(() => module.FindMethod((INamedType)module.Cache.GetType(typeof(IEventLevelAspect)), "RuntimeInitialize").GetMethodDefinition());
        }



        public override bool ValidateAspectInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            if (!base.ValidateAspectInstance(aspectInstanceInfo)) return false;

            // Runs only after the base checks pass; LA0099 carries the weaver name and the
            // expected target kind.
            if (!(aspectInstanceInfo.TargetElement is EventDeclaration))
            {
                AspectWeaverMessageSource.Instance.Write(aspectInstanceInfo.TargetElement, SeverityType.Error, "LA0099", AspectType, aspectInstanceInfo.TargetElement, "EventLevelAspectWeaver", "an event");
                return false;
            }
            return true;
        }
    }
}
