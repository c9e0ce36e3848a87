/*
 * Weaves location-interception aspects into fields and properties, tying reads and writes to the
 * aspect's OnGetValue and OnSetValue advices. Initialize resolves both advices from
 * ILocationInterceptionAspect, finds and analyzes the aspect type's implementations, and builds
 * one LocationInterceptionTransformation that all instances share. ValidateAspectInstance rejects
 * const fields with a warning before any weaving happens. Each surviving aspect instance creates
 * one transformation instance. It attaches that instance to the property's getter and setter, or
 * directly to a field.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    internal class LocationInterceptionAspectWeaver : LocationLevelAspectWeaver
    {
        /// <summary>
        /// Static default configuration, shared by all weavers of this type and handed to the base
        /// constructor.
        /// </summary>
        private static readonly LocationInterceptionAspectConfigurationAttribute defaultConfiguration =
            new LocationInterceptionAspectConfigurationAttribute();

        private LocationInterceptionTransformation transformation;
        private Assets assets;


        /// <summary>
        /// Only fields and properties are passed to the base as accepted targets.
        /// </summary>
        public LocationInterceptionAspectWeaver()
            :
                base(defaultConfiguration, MulticastTargets.Field | MulticastTargets.Property)
        {
        }

        protected override void Initialize()
        {
            base.Initialize();

            // The advice definitions depend only on the module, so they are built through the
            // module cache's factory.
            this.assets =
                this.AspectWeaverTask.Project.Module.Cache.GetItem(() => new Assets(this.AspectWeaverTask.Project.Module));

            // FindOverride against AspectType gives the aspect's implementation of each advice,
            // and the analyzer inspects that implementation.
            GenericMethodReference onGetValueMethod = this.assets.OnGetValueMethod.FindOverride(this.AspectType);
            GenericMethodReference onSetValueMethod = this.assets.OnSetValueMethod.FindOverride(this.AspectType);

            LocationInterceptionAdviceOptimizations onGetValueMethodOptimizations =
                LocationInterceptionAdviceAnalyzer.GetOptimizations(onGetValueMethod.Method);
            LocationInterceptionAdviceOptimizations onSetValueMethodOptimizations =
                LocationInterceptionAdviceAnalyzer.GetOptimizations(onSetValueMethod.Method);

            // Each advice reference is followed by its own optimization flags, with the getter
            // pair before the setter pair.
            this.transformation = new LocationInterceptionTransformation(this, onGetValueMethod, onGetValueMethodOptimizations,
                                                                       onSetValueMethod,
                                                                       onSetValueMethodOptimizations);
            this.ApplyWaivedEffects(this.transformation);
        }

        public override bool ValidateAspectInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            // The base checks run first; if they fail, the method returns false without reaching
            // the const-field check or its warning.
            if (!base.ValidateAspectInstance(aspectInstanceInfo))
                return false;


            // The "as" cast yields null for properties, so only fields reach the const test. For
            // example, a const int field produces warning LA0116 naming the aspect and the field,
            // and the instance is rejected, while a readonly field passes this test.
            FieldDefDeclaration fieldDef = aspectInstanceInfo.TargetElement as FieldDefDeclaration;
            if (fieldDef != null && fieldDef.IsConst)
            {
                AspectWeaverMessageSource.Instance.Write(SeverityType.Warning,
                                                       "LA0116", this.GetAspectDisplayName(), fieldDef);
                // Even though the message is only a warning, returning false still drops this
                // aspect instance.
                return false;
            }

            return true;
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            return new LocationInterceptionAspectWeaverInstance(this, aspectInstanceInfo);
        }

        #region AspectWeaverInstance

        private class LocationInterceptionAspectWeaverInstance : LocationLevelAspectWeaverInstance
        {
            private readonly LocationInterceptionAspectWeaver parent;

            public LocationInterceptionAspectWeaverInstance(LocationInterceptionAspectWeaver aspectWeaver,
                                                            AspectInstanceInfo aspectInstanceInfo)
                :
                    base(aspectWeaver, aspectInstanceInfo)
            {
                this.parent = aspectWeaver;
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // One instance is created per target; for a property, its getter and setter share
                // it.
                AspectWeaverTransformationInstance instance = this.parent.transformation.CreateInstance( this, this.TargetElement );

                // If the target is a property, we add transformations for both getter and setter.
                PropertyDeclaration property = this.TargetElement as PropertyDeclaration;
                // Getter and setter are each optional, so a get-only property gets a
                // transformation only on its getter.
                if (property != null)
                {
                    MethodDefDeclaration getter = property.Getter;
                    if (getter != null)
                        adder.Add( getter, instance );

                    MethodDefDeclaration setter = property.Setter;
                    if (setter != null)
                        adder.Add( setter, instance );

                    // The property declaration itself gets only a null transformation; its
                    // accessors carry the real one.
                    adder.AddNullTransformation( property );
                }
                else
                {
                    // Any other target is attached directly; with the targets accepted above, that
                    // is a field.
                    adder.Add( this.TargetElement, instance );
                }
            }
        }

        #endregion

        #region Assets

        private class Assets
        {
            /// <summary>
            /// Interface-level definitions found by name; Initialize uses them as the starting
            /// points for FindOverride.
            /// </summary>
            public readonly MethodDefDeclaration OnGetValueMethod;
            public readonly MethodDefDeclaration OnSetValueMethod;

            public Assets(ModuleDeclaration module)
            {
                this.OnGetValueMethod = module.FindMethod(module.FindType(typeof(ILocationInterceptionAspect)), "OnGetValue").GetMethodDefinition();
                this.OnSetValueMethod = module.FindMethod(module.FindType(typeof(ILocationInterceptionAspect)), "OnSetValue").GetMethodDefinition();
            }
        }

        #endregion
    }
}
