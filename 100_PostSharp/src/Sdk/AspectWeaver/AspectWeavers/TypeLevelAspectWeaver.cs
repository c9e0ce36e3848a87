/*
 * Base for weavers whose aspects target types. It fixes the reflection object builder to types and
 * supplies the RuntimeInitialize method definition of ITypeLevelAspect. ValidateAspectInstance
 * rejects instances whose target is not a type, or is the special <Module> type, after the base
 * checks pass.
 */
#region

using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Customization;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using static PostSharp.Sdk.User.Metrics;

#endregion

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Base class defining the behavior of aspect weavers with the <see cref="AspectTargetKind.Type"/> 
    /// or derived kinds.
    /// </summary>
    public abstract class TypeLevelAspectWeaver : AspectWeaver
    {
        protected TypeLevelAspectWeaver(
            AspectConfigurationAttribute defaultConfiguration, MulticastTargets validTargets)
            : base(defaultConfiguration, ReflectionObjectBuilder.Type, validTargets)
        {
        }

        internal override MethodDefDeclaration GetRuntimeInitializeMethod()
        {
            ModuleDeclaration module = this.Module;
            // The definition is looked up through the module cache, so the interface lookup
            // happens only when the cache holds no item yet.
            return module.Cache.GetItem(() => module.FindMethod((INamedType)module.Cache.GetType(typeof(ITypeLevelAspect)), nameof(ITypeLevelAspect.RuntimeInitialize)).GetMethodDefinition());
        }

        public override bool ValidateAspectInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            if (!base.ValidateAspectInstance(aspectInstanceInfo))
            {
                return false;
            }

            // A target that is not a type turns into null here and triggers LA0099, which names
            // this weaver and the expected target "a type".
            IType targetType = aspectInstanceInfo.TargetElement as IType;

            if (targetType == null)
            {
                AspectWeaverMessageSource.Instance.Write(
                    aspectInstanceInfo.TargetElement, SeverityType.Error, "LA0099", this.AspectType, aspectInstanceInfo.TargetElement,
                    nameof(TypeLevelAspectWeaver), "a type");

                return false;
            }

            // <Module> is the CLI pseudo-type that holds module-level members; it is rejected with
            // LA0133 at an unknown location.
            if (targetType.Name == "<Module>")
            {
                AspectWeaverMessageSource.Instance.Write(
                    MessageLocation.Unknown, SeverityType.Error, "LA0133", this.AspectType);
                return false;
            }

            return true;
        }
    }
}
