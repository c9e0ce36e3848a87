using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using System.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    public abstract class FieldLevelAspectWeaver : AspectWeaver
    {
        internal override MethodDefDeclaration GetRuntimeInitializeMethod()
        {
            ModuleDeclaration module = this.Module;
            return module.Cache.GetItem(
                delegate
                {
                    return module.FindMethod(module.Cache.GetType(typeof(IFieldLevelAspect)), "RuntimeInitialize").GetMethodDefinition();
                });
        }

        /// <summary>
        /// Initializes the <see cref="FieldLevelAspectWeaver"/>. This constructor is intended
        /// to be called by derived classes when they publish their configuration as
        /// a static member.
        /// </summary>
        /// <param name="defaultConfiguration">Default configuration
        /// applicable to a member of the target type weaver.</param>
        protected FieldLevelAspectWeaver(AspectConfigurationAttribute defaultConfiguration)
          : base(defaultConfiguration, ReflectionObjectBuilder.FieldInfo, MulticastTargets.Field)
        {
        }

        public override bool ValidateAspectInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            if (!base.ValidateAspectInstance(aspectInstanceInfo))
            {
                return false;
            }

            if (!(aspectInstanceInfo.TargetElement is IField))
            {
                SdkMessages.Messages.Write(aspectInstanceInfo.TargetElement, SeverityType.Error, "LA0099",
                  this.AspectType, aspectInstanceInfo.TargetElement, "FieldLevelAspectWeaver", "field");
                return false;
            }
            else
            {
                return true;
            }
        }

    }
}
