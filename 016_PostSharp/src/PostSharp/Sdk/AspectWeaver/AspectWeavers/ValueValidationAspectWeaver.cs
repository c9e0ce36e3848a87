/*
 * Weaves value-validation aspects onto fields, parameters, properties and return values.
 * Initialize builds one ValueValidationTransformation and passes it to ApplyWaivedEffects. Each
 * aspect instance then creates its own transformation instance from it and attaches that instance
 * to its target, with no per-accessor handling.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    internal class ValueValidationAspectWeaver : LocationLevelAspectWeaver
    {
        /// <summary>
        /// Unlike location interception, these target kinds include parameters and return values.
        /// </summary>
        private const MulticastTargets validatedTargets = MulticastTargets.Field |
                                                          MulticastTargets.Parameter | MulticastTargets.Property
                                                          | MulticastTargets.ReturnValue;
        
        private ValueValidationTransformation transformation;

        /// <summary>
        /// The base receives no default configuration, only the target kinds.
        /// </summary>
        public ValueValidationAspectWeaver()
            :
                base( null, validatedTargets )
        {
        }

        protected override void Initialize()
        {
            base.Initialize();

            this.transformation = new ValueValidationTransformation( this );
            this.ApplyWaivedEffects( this.transformation );
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            return new ValueValidationAspectWeaverInstance( this, aspectInstanceInfo );
        }

        #region AspectWeaverInstance

        private class ValueValidationAspectWeaverInstance : LocationLevelAspectWeaverInstance
        {
            private readonly ValueValidationAspectWeaver parent;

            public ValueValidationAspectWeaverInstance( ValueValidationAspectWeaver aspectWeaver,
                                                        AspectInstanceInfo aspectInstanceInfo )
                : base( aspectWeaver, aspectInstanceInfo )
            {
                this.parent = aspectWeaver;
            }

            public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
            {
                // Built from the aspect instance alone; no configuration is read at this point.
                AspectWeaverTransformationInstance instance = this.parent.transformation.CreateInstance( this );

                adder.Add( this.TargetElement, instance );
            }
        }

        #endregion
    }
}
