/*
 * Base weaver for aspects that target locations. It passes the LocationInfo reflection builder to
 * AspectWeaver, looks up the ILocationLevelAspect.RuntimeInitialize definition through the module
 * cache, and rejects any aspect instance whose target is not a field, property or parameter.
 * Subclasses such as the validation weaver rely on this last check when they switch over those
 * three kinds.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    public abstract class LocationLevelAspectWeaver : AspectWeaver
    {
        protected LocationLevelAspectWeaver( AspectConfigurationAttribute defaultConfiguration, MulticastTargets multicastTargets )
            : base( defaultConfiguration, ReflectionObjectBuilder.LocationInfo, multicastTargets ) {
        }

        internal override MethodDefDeclaration GetRuntimeInitializeMethod() {
            ModuleDeclaration module = this.Module;
            // The cache lambda runs the FindMethod lookup once per module, and later calls reuse
            // its result.
            return
                module.Cache.GetItem(
                    () =>
                    ( (IMethod) module.FindMethod( module.Cache.GetType( typeof ( ILocationLevelAspect ) ), "RuntimeInitialize" ) )
                        .GetMethodDefinition() );
        }

        public override bool ValidateAspectInstance( AspectInstanceInfo aspectInstanceInfo ) {
            if ( !base.ValidateAspectInstance( aspectInstanceInfo ) )
            {
                // Aspect already invalid.
                return false;
            }

            // Runs only after base validation passes, so an instance that is already invalid does
            // not also report LA0099.
            if ( !(aspectInstanceInfo.TargetElement is IField) && 
                 !(aspectInstanceInfo.TargetElement is PropertyDeclaration) && 
                 !(aspectInstanceInfo.TargetElement is ParameterDeclaration) )
            {
                SdkMessages.Messages.Write(
                    aspectInstanceInfo.SymAspectInstance,
                    SeverityType.Error,
                    "LA0099",
                    AspectType,
                    aspectInstanceInfo.TargetElement,
                    "LocationLevelAspectWeaver",
                    "field, property, or parameter" );
                return false;
            }

            return true;
        }


    }
}
