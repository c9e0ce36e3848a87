/*
 * Binds a location-level aspect to a field, property, parameter or return value. The constructor
 * turns the resolved reflection object into a LocationInfo through LocationInfo.ToLocationInfo.
 * InitializeAspect passes that LocationInfo to the aspect's build-time initializer when one is
 * implemented. Validate picks the declared type matching the location kind and runs the
 * type-signature check on it after the base checks.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Represents an instance of a given version of <see cref="AspectWeaver"/>.
    /// </summary>
    public abstract class LocationLevelAspectWeaverInstance : AspectWeaverInstance
    {
        #region Constructor

        protected LocationLevelAspectWeaverInstance(LocationLevelAspectWeaver aspectWeaver,
            AspectInstanceInfo aspectInstanceInfo)
            : base(aspectWeaver, aspectInstanceInfo)
        {
            // Computed once here. Only this constructor assigns the property, so the location
            // stays fixed for the life of the instance.
            this.TargetReflectionLocation = LocationInfo.ToLocationInfo(this.TargetReflectionObject);
        }

        #endregion

        #region Methods

        public override void InitializeAspect()
        {
            base.InitializeAspect();

            // Initialize the aspect.
            ILocationLevelAspectBuildSemantics buildSemantics = this.Aspect as ILocationLevelAspectBuildSemantics;
            // Runs only for aspects implementing the location-level build-semantics interface,
            // through ExecuteUserCode with the aspect type.
            if (buildSemantics != null)
                this.AspectWeaver.ExecuteUserCode(this.AspectWeaver.AspectType,
                                            delegate()
                                                {
                                                    buildSemantics.CompileTimeInitialize(
                                                        this.TargetReflectionLocation, null);
                                                });

                 }

        public override bool Validate()
        {
            // A failed base check ends validation before the location's type is looked at.
            if (!base.Validate())
                return false;

            ITypeSignature locationType = null;
            // Each kind maps to the declaration that carries its type. A field uses FieldType, a
            // property uses PropertyType, and both parameters and return values use a
            // ParameterDeclaration's ParameterType. Example: for a return value of type int,
            // TargetElement is cast to ParameterDeclaration and int is validated.
            switch (this.TargetReflectionLocation.LocationKind)
            {
                case LocationKind.Field:
                    locationType = ((IField) this.TargetElement).FieldType;
                    break;

                case LocationKind.Property:
                    locationType = ((PropertyDeclaration) this.TargetElement).PropertyType;
                    break;

                case LocationKind.Parameter:
                case LocationKind.ReturnValue:
                    locationType = ((ParameterDeclaration) this.TargetElement).ParameterType;
                    break;
            }

            // Only one type signature is checked for a location, unlike the method and event
            // instances, which check several.
            if (!this.ValidateTargetTypeSignature(locationType))
                return false;

            return true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The setter is private, so outside code can only read the location computed in the
        /// constructor.
        /// </summary>
        public LocationInfo TargetReflectionLocation { get; private set; }

        public ILocationLevelAspect LocationLevelAspect
        {
            get { return (ILocationLevelAspect)this.Aspect; }
        }

        #endregion

    }
}
