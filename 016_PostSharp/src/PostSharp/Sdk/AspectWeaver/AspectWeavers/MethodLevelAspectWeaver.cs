/*
 * Base weaver for aspects whose target must be a method. It makes the reflection object built for
 * each target a MethodBase, looks up the RuntimeInitialize definition declared on
 * IMethodLevelAspect in the current module, and rejects, with error LA0099, any aspect instance
 * whose target element is not an IMethod.
 */
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    public abstract class MethodLevelAspectWeaver : AspectWeaver
    {
        protected MethodLevelAspectWeaver( AspectConfigurationAttribute defaultConfiguration, MulticastTargets validTargets )
            : base( defaultConfiguration, ReflectionObjectBuilder.MethodBase, validTargets )
        {
        }

        internal override MethodDefDeclaration GetRuntimeInitializeDefinition()
        {
            ModuleDeclaration module = this.Module;
            // The lookup is handed to module.Cache.GetItem as a lambda; its result is cast to
            // MethodDefDeclaration, which throws if GetMethodDefinition returns any other kind of
            // method.
            return
                module.Cache.GetItem(
                    () =>
                    ( (MethodDefDeclaration)
                      module.FindMethod( (INamedType) module.Cache.GetType( typeof(IMethodLevelAspect) ),
                                         "RuntimeInitialize" ).GetMethodDefinition() ) );
        }

        public override bool ValidateAspectInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            // Base validation runs first; a target it rejects gets no LA0099 message from here.
            if ( !base.ValidateAspectInstance( aspectInstanceInfo ) )
            {
                return false;
            }

            if ( !( aspectInstanceInfo.TargetElement is IMethod ) )
            {
                // The message arguments are the aspect type, the offending target, this weaver's
                // name and the expected target kind "method".
                SdkMessages.Messages.Write( aspectInstanceInfo.TargetElement, SeverityType.Error, "LA0099",
                                        new object[] { this.AspectType, aspectInstanceInfo.TargetElement, "MethodLevelAspectWeaver", "method" }
                    );
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
