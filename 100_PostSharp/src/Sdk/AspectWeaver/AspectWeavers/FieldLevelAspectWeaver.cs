/*
 * Base for weavers whose aspects target fields. It builds FieldInfo reflection objects, multicasts
 * to fields, and returns IFieldLevelAspect.RuntimeInitialize as the runtime initialization method.
 * Aspect instances whose target does not implement IField fail validation with LA0099.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;


namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    public abstract class FieldLevelAspectWeaver : AspectWeaver
    {
        protected FieldLevelAspectWeaver(AspectConfigurationAttribute defaultConfiguration)
            : base(defaultConfiguration, ReflectionObjectBuilder.FieldInfo, MulticastTargets.Field)
        {

        }

        internal override MethodDefDeclaration GetRuntimeInitializeMethod()
        {
            ModuleDeclaration module = this.Module;
            // Resolved through module.Cache.GetItem, so the definition is kept with the module
            // rather than looked up from scratch each time.
            return module.Cache.GetItem(() => module.FindMethod((INamedType)module.Cache.GetType(typeof(IFieldLevelAspect)), "RuntimeInitialize").GetMethodDefinition());
        }


        public override bool ValidateAspectInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            if (!base.ValidateAspectInstance(aspectInstanceInfo))
            {
                return false;
            }

            // The test is against the IField interface, so any element implementing it passes;
            // base failures have already returned false.
            if (!(aspectInstanceInfo.TargetElement is IField))
            {
                AspectWeaverMessageSource.Instance.Write(aspectInstanceInfo.TargetElement, SeverityType.Error, "LA0099", AspectType, aspectInstanceInfo.TargetElement, "FieldLevelAspectWeaver", "a field");
                return false;
            }

            return true;
        }
    }
}
