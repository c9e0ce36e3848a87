/*
 * Base weaver for aspects applied to a whole assembly. The constructor fixes Assembly as the
 * reflection object kind and allows all multicast targets. ValidateAspectInstance accepts an
 * aspect instance only when the base checks pass and its target is the assembly manifest.
 */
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
    /// Aspect weaver for assembly-level aspects (implementing the <see cref="IAssemblyLevelAspect"/> interface).
    /// </summary>
    public abstract class AssemblyLevelAspectWeaver : AspectWeaver
    {
        /// <summary>
        /// Returns null: unlike the event and field weavers, no RuntimeInitialize method is looked
        /// up.
        /// </summary>
        internal override MethodDefDeclaration GetRuntimeInitializeMethod()
        {
            return null;
        }

        protected AssemblyLevelAspectWeaver(AspectConfigurationAttribute defaultConfiguration)
          : base(defaultConfiguration, ReflectionObjectBuilder.Assembly, MulticastTargets.All)
        {
        }

        public override bool ValidateAspectInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            // Base checks run first; when they fail, false comes back without the target check or
            // its message.
            if (!base.ValidateAspectInstance(aspectInstanceInfo))
            {
                return false;
            }
            else if (!(aspectInstanceInfo.TargetElement is AssemblyManifestDeclaration))
            {
                // Reports LA0099 on the target, naming the aspect type, the target, this weaver
                // and the expected kind "assembly"; for example, a type declaration as target
                // fails here once the base checks pass.
                SdkMessages.Messages.Write(aspectInstanceInfo.TargetElement, SeverityType.Error, "LA0099", (object)this.AspectType, (object)aspectInstanceInfo.TargetElement, (object)"AssemblyLevelAspectWeaver", (object)"assembly");
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
