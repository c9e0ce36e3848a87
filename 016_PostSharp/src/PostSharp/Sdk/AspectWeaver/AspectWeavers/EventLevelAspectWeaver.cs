using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using System.Reflection;
using PostSharp.Sdk.AspectInfrastructure;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Base class for aspect weavers that manipulate events.
    /// </summary>
    public abstract class EventLevelAspectWeaver : AspectWeaver
    {
        internal override MethodDefDeclaration GetRuntimeInitializeMethod()
        {
            ModuleDeclaration module = this.Module;
            return module.Cache.GetItem(
                delegate
                {
                    return module.FindMethod(module.Cache.GetType(typeof(IEventLevelAspect)), "RuntimeInitialize").GetMethodDefinition();
                });
        }

        /// <summary>
        /// Initializes the <see cref="EventLevelAspectWeaver"/>. This constructor is intended
        /// to be called by derived classes when they publish their configuration as
        /// a static member.
        /// </summary>
        /// <param name="defaultConfiguration">Default configuration
        /// applicable to an <see cref="EventLevelAspectWeaver"/>, or <b>null</b> if
        /// no configuration has been provided.</param>
        protected EventLevelAspectWeaver(AspectConfigurationAttribute defaultConfiguration)
          : base(defaultConfiguration, ReflectionObjectBuilder.EventInfo, MulticastTargets.Event)
        {
        }

        public override bool ValidateAspectInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            if (!base.ValidateAspectInstance(aspectInstanceInfo))
            {
                return false;
            }

            if (!(aspectInstanceInfo.TargetElement is EventDeclaration))
            {
                SdkMessages.Messages.Write(aspectInstanceInfo.TargetElement, SeverityType.Error, "LA0099",
                  this.AspectType, aspectInstanceInfo.TargetElement, "EventLevelAspectWeaver", "event");
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
