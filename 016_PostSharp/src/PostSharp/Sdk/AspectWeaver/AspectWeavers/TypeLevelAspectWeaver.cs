using System;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.CodeWeaver;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver.Templating.Redirection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
	/// <summary>
	/// Base class for <see cref="IAspectWeaver"/> that implement <see cref="ITypeLevelAspect"/>.
	/// </summary>
	public abstract class TypeLevelAspectWeaver : AspectWeaver
    {
		/// <summary>
		/// Initializes a new <see cref="TypeLevelAspectWeaver"/>.
		/// </summary>
		protected TypeLevelAspectWeaver( AspectConfigurationAttribute defaultConfiguration, MulticastTargets validTargets )
            : base( defaultConfiguration, ReflectionObjectBuilder.Type, validTargets )
        {
        }

		/// <summary>
		/// Gets the method <see cref="ITypeLevelAspect.RuntimeInitialize"/> of the current module.
		/// </summary>
		[SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "False positive" )]
		internal override MethodDefDeclaration GetRuntimeInitializeMethod()
        {
            ModuleDeclaration module = this.Module;
            return module.Cache.GetItem( () => module.FindMethod( module.Cache.GetType( typeof(ITypeLevelAspect) ),
               "RuntimeInitialize" ).GetMethodDefinition() );
        }

		/// <summary>
		/// Determines whether the specified aspect instance is valid.
		/// </summary>
		/// <param name="aspectInstanceInfo">An <see cref="AspectInstanceInfo"/>.</param>
		/// <returns><b>true</b> when the aspect instance is valid, otherwise <b>false</b>.</returns>
		public override bool ValidateAspectInstance(AspectInstanceInfo aspectInstanceInfo)
		{
			if (!base.ValidateAspectInstance(aspectInstanceInfo))
			{
				return false;
			}
			if ( !(aspectInstanceInfo.TargetElement is IType) )
			{
				SdkMessages.Messages.Write( aspectInstanceInfo.TargetElement, SeverityType.Error, "LA0099", this.AspectType, aspectInstanceInfo.TargetElement, "TypeLevelAspectWeaver", "type" );
				return false;
			}
			if (((IType)aspectInstanceInfo.TargetElement).Name == "<Module>")
			{
				SdkMessages.Messages.Write(MessageLocation.Unknown, SeverityType.Error, "LA0133", this.AspectType);
				return false;
			}
			return true;
		}
	}
}
