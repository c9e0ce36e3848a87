/*
 * Applies value-change logging to fields and to properties that have both a getter and a setter.
 * Initialize fetches the logging profile and compiler adapter services and creates one
 * transformation shared by every aspect instance. Each instance resolves its profile by the
 * aspect's ProfileName and skips weaving when none is found. Otherwise it attaches the
 * transformation to the property's setter or to the field itself.
 */
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics.Weaver.Formatters;
using PostSharp.Patterns.Model;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.AspectWeaver.BuildTime;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    // ReSharper disable once ClassNeverInstantiated.Global
    internal sealed class LocationLoggingAspectWeaver : LocationLevelAspectWeaver
    {
        private ILoggingProfileService loggingProfileService;
        private ICompilerAdapterService compilerAdapterService;
        private LocationLoggingAspectTransformation transformation;

        #region Construction

        public LocationLoggingAspectWeaver() : base(new AspectConfigurationAttribute(  ), MulticastTargets.Field | MulticastTargets.Property  )
        {
        }

        #endregion

        #region Overrides of AspectWeaverBase

        protected override void Initialize()
        {
            base.Initialize();

            // The services are obtained before the transformation is built, because its
            // constructor receives the compiler adapter.
            this.loggingProfileService = this.AspectInfrastructureTask.Project.GetService<ILoggingProfileService>( true );
            this.compilerAdapterService = this.AspectInfrastructureTask.Project.GetService<ICompilerAdapterService>(true);

            // Neither a runtime aspect instance nor a runtime reflection object is requested for
            // targets of this aspect.
            this.RequiresRuntimeInstance = false;
            this.RequiresRuntimeReflectionObject = false;

            this.transformation = new LocationLoggingAspectTransformation( this, compilerAdapterService );

            this.ApplyWaivedEffects( this.transformation );
        }

        public override bool ValidateAspectInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            if ( !base.ValidateAspectInstance( aspectInstanceInfo ) )
            {
                return false;
            }
            else
            {
                PropertyDeclaration property = aspectInstanceInfo.TargetElement as PropertyDeclaration;
                if ( property != null )
                {
                    // A property lacking either accessor is rejected, because the transformation
                    // reads the old value through the getter and wraps the setter. Fields pass
                    // this check unchanged.
                    if ( property.Getter == null || property.Setter == null )
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            return new ChangeLoggingAspectWeaverInstance( this, aspectInstanceInfo );
        }

        protected override bool HasLinesOfCodeAvoided()
        {
            return true;
        }


        #endregion

        private sealed class ChangeLoggingAspectWeaverInstance : LocationLevelAspectWeaverInstance
        {
            private readonly LocationLoggingAspectWeaver parent;

            public ChangeLoggingAspectWeaverInstance( LocationLoggingAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo )
                : base( aspectWeaver, aspectInstanceInfo )
            {
                this.parent = aspectWeaver;
                
            }

            public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
            {
                MetadataDeclaration location;

	            // Properties are woven at their setter, while fields are passed as the location
	            // directly. Any other target kind raises an assertion failure.
	            switch ( this.TargetElement )
	            {
                    case PropertyDeclaration property:
		                location = property.Setter;
		                break;
                    case FieldDefDeclaration field:
                        location = field;
                        break;
	                default:
		                throw new AssertionFailedException();
	            }

                // The aspect is cast to ILogValueAspect to read ProfileName. A null profile means
                // logging is off for this aspect, so no transformation is added.
                var profile = this.parent.loggingProfileService.GetLoggingProfile( this.SymAspectInstance, ((ILogValueAspect) this.Aspect).ProfileName );

                if ( profile == null )
                {
                    // Aspect disabled.
                    return;
                }

                var transformationInstance = this.parent.transformation.CreateInstance( this, this.TargetElement, profile );
                adder.Add( location, transformationInstance );
            }

            protected override bool ValidateTargetTypeSignature(ITypeSignature typeSignature)
            {
                // By-ref-like types are accepted before the base check runs, so ref struct fields
                // and properties are still woven. The transformation writes them through a
                // surrogate and emits no equality check for them.
                if (this.AspectWeaver.CompilerAdapterService.IsByRefLikeType(typeSignature))
                    return true;
                
                return base.ValidateTargetTypeSignature(typeSignature);
            }
        }

    }
}
