/*
 * Base for weavers whose aspects target locations: fields, properties or parameters. It builds
 * LocationInfo reflection objects, fetches the semantic info service from the project in
 * Initialize, and returns ILocationLevelAspect.RuntimeInitialize as the runtime initialization
 * method. Validation rejects other targets with LA0099, and rejects parameters of methods whose
 * semantic info says they are not selectable with LA0167. Initialize must run before parameter
 * targets are validated, since the service is set only there.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;

#region using
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Sdk.Extensibility.Tasks;
#endregion

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    public abstract class LocationLevelAspectWeaver : AspectWeaver
    {
        #region Fields
        private ISemanticInfoService semanticInfoService;
        #endregion

        #region Constructors
        protected LocationLevelAspectWeaver(AspectConfigurationAttribute defaultConfiguration, MulticastTargets multicastTargets)
            : base(defaultConfiguration, ReflectionObjectBuilder.LocationInfo, multicastTargets)
        {
        }
        #endregion

        protected override void Initialize()
        {
            base.Initialize();

            // Kept for ValidateAspectInstance, which uses it only for parameter targets.
            this.semanticInfoService = this.AspectInfrastructureTask.Project.GetService<ISemanticInfoService>(true);
        }

        internal override MethodDefDeclaration GetRuntimeInitializeMethod()
        {
            ModuleDeclaration module = this.Module;
            return module.Cache.GetItem(() => module.FindMethod((INamedType)module.Cache.GetType(typeof(ILocationLevelAspect)), "RuntimeInitialize").GetMethodDefinition());
        }


        public override bool ValidateAspectInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            if (!base.ValidateAspectInstance(aspectInstanceInfo)) return false;

            // Cast target element.
            if (!(aspectInstanceInfo.TargetElement is IField) && !(aspectInstanceInfo.TargetElement is PropertyDeclaration))
            {
                ParameterDeclaration targetParameter = aspectInstanceInfo.TargetElement as ParameterDeclaration;

                if (targetParameter is null)
                {
                    AspectWeaverMessageSource.Instance.Write(aspectInstanceInfo.SymAspectInstance, SeverityType.Error, "LA0099", AspectType, aspectInstanceInfo.TargetElement, "LocationLevelAspectWeaver", "a field, property, or parameter");
                    return false;
                }
            }

            // Field and property targets skip this block and are accepted.
            ParameterDeclaration parameter = aspectInstanceInfo.TargetElement as ParameterDeclaration;
            if (parameter != null)
            {
                // Disable the aspect on methods not selectable by reflection (like the default constructor).

                MethodDefDeclaration method = parameter.DeclaringMethod;
                SemanticInfo semanticInfo = this.semanticInfoService.GetSemanticInfo(method);
                if (!semanticInfo.IsSelectable)
                {
                    // When the semantic equals 0x8000, the message location wraps the method in a
                    // VerbatimMessageLocation; any other semantic passes the method itself.
                    object loc = (long)semanticInfo.Semantic != 0x8000L
                        ? (object)method
                        : new VerbatimMessageLocation(method);
                    AspectWeaverMessageSource.Instance.Write(aspectInstanceInfo.TargetElement, SeverityType.Error, "LA0167",
                        aspectInstanceInfo.AspectType, loc, semanticInfo.DisplayName);
                    return false;
                }
            }

            return true;
        }



    }
}
