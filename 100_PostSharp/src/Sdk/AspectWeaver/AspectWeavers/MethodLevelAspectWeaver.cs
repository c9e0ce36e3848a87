using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Extensibility.Implementation;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.ConfigurationSerialization;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Base class for instances of <see cref="PostSharp.Sdk.AspectWeaver.AspectWeaver"/> that operate at the method level,
    /// i.e. aspects that may be applied to methods.
    /// </summary>
    public abstract class MethodLevelAspectWeaver : AspectWeaver
    {
        protected MethodLevelAspectWeaver( AspectConfigurationAttribute defaultConfiguration, MulticastTargets validTargets )
            : base( defaultConfiguration, ReflectionObjectBuilder.MethodBase, validTargets )
        {
        }


        internal override MethodDefDeclaration GetRuntimeInitializeMethod()
        {
            ModuleDeclaration module = this.Module;
            return module.Cache.GetItem( () => module.FindMethod( (INamedType) module.Cache.GetType( typeof(IMethodLevelAspect) ), "RuntimeInitialize").GetMethodDefinition() );
        }

        /// <summary>
        /// Validates the target of the aspect instance specific to the aspect weaver.
        /// </summary>
        /// <param name="aspectInstanceInfo">Aspect instance whose target has to be validated.</param>
        public override bool ValidateAspectInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            if ( !base.ValidateAspectInstance( aspectInstanceInfo ) )
            {
                return false;
            }

            IMethod method = aspectInstanceInfo.TargetElement as IMethod;
            if ( method == null )
            {
                AspectWeaverMessageSource.Instance.Write( aspectInstanceInfo.TargetElement, SeverityType.Error, "LA0099", this.AspectType, aspectInstanceInfo.TargetElement,
                                                          "MethodLevelAspectWeaver", "a method" );
                return false;
            }

            return true;
        }
    }
}
