/*
 * Weaves location interception aspects on fields and properties. Initialize resolves the
 * OnGetValue, OnSetValue and OnInstanceLocationInitialized interface methods, turns each into an
 * AdviceInstance through SetAdvice, and builds one shared LocationInterceptionTransformation from
 * the three advices. Validation rejects targets that are neither fields nor properties and drops
 * const fields with a warning. Each aspect instance checks that the advices apply to its member,
 * finds the backing field (the field itself, or what the compiler adapter reports for a property),
 * and registers a transformation instance on the target.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.AspectWeaver.Transformations;
using AdviceInstance = PostSharp.Sdk.AspectWeaver.Transformations.AdviceInstance;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    internal class LocationInterceptionAspectWeaver : LocationLevelAspectWeaver
    {
        private LocationInterceptionTransformation transformation;
        private Assets assets;
        /// <summary>
        /// Filled one advice at a time through out parameters in Initialize, then passed by ref to
        /// the transformation constructor.
        /// </summary>
        private LocationInterceptionAdvices advices;
        private static readonly LocationInterceptionAspectConfigurationAttribute defaultConfiguration = new LocationInterceptionAspectConfigurationAttribute();

        public LocationInterceptionAspectWeaver()
            : base(defaultConfiguration, MulticastTargets.Field | MulticastTargets.Property)
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            this.RequiresRuntimeReflectionObject = false;

            ModuleDeclaration module = this.AspectWeaverTask.Project.Module;
            this.assets = module.Cache.GetItem(() => new Assets(module));

            this.advices = new LocationInterceptionAdvices();
            // All three advices must be set before the transformation is built from them on the
            // line that follows.
            this.SetAdvice(this.assets.OnGetValueMethod, out this.advices.Get);
            this.SetAdvice(this.assets.OnSetValueMethod, out this.advices.Set);
            this.SetAdvice(this.assets.OnInstanceLocationInitializedMethod, out this.advices.OnInstanceInitialized);


            this.transformation = new LocationInterceptionTransformation(this, ref this.advices);
            this.ApplyWaivedEffects(this.transformation);

            if (!this.ImplementationMetricsDisabled)
            {
                PostSharp.Sdk.User.Metrics.CompilerUsage.UsedFeatures.Set.AddIfAbsent("LocationInterceptionAspect");
            }
        }

        /// <summary>
        /// An interface method the aspect type does not override, or whose override the analyzer
        /// marks UseEmptyImplementation, yields a default AdviceInstance. Otherwise the advice
        /// holds the override and its optimization flags cast to int.
        /// </summary>
        protected void SetAdvice(IMethod method, out AdviceInstance advice)
        {
            MethodDefDeclaration baseMethod = method.GetMethodDefinition();
            GenericMethodReference overrideMethod = baseMethod.FindOverride(this.AspectType);
            LocationInterceptionAdviceOptimizations optimizations;

            if (overrideMethod != null)
            {
                optimizations = LocationInterceptionAdviceAnalyzer.GetOptimizations(this, overrideMethod.Method);
            }
            else 
            {
                optimizations = LocationInterceptionAdviceOptimizations.UseEmptyImplementation;
            }

            if ((optimizations & LocationInterceptionAdviceOptimizations.UseEmptyImplementation) == 0)
            {
                advice = new AdviceInstance(overrideMethod, (int)optimizations, null, true);
            }
            else
            {
                advice = new AdviceInstance();
            }
            // Lines of code avoided are counted from the advice's method only when IsActive is
            // true.
            if (advice.IsActive)
            {
                this.LinesOfCodeAvoidedImplicitBase += this.GetImplicitLinesOfCodeAvoidedByAdvice(advice.Method.Method);
            }
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            return new LocationInterceptionAspectWeaverInstance(this, aspectInstanceInfo);
        }


        public override bool ValidateAspectInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            if (!base.ValidateAspectInstance(aspectInstanceInfo))
            {
                return false;
            }

            // Parameters, which the base location check accepts, are rejected here with LA0099
            // reported at the aspect instance's symbol.
            if (!(aspectInstanceInfo.TargetElement is IField) &&
                !(aspectInstanceInfo.TargetElement is PropertyDeclaration))
            {
                AspectWeaverMessageSource.Instance.Write(aspectInstanceInfo.SymAspectInstance, SeverityType.Error, "LA0099", AspectType, aspectInstanceInfo.TargetElement, "LocationLevelAspectWeaver", "a field or property.");
                return false;
            }

            return true;
        }


        private class LocationInterceptionAspectWeaverInstance : LocationLevelAspectWeaverInstance
        {
            private readonly LocationInterceptionAspectWeaver parent;

            public LocationInterceptionAspectWeaverInstance(LocationInterceptionAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
                : base(aspectWeaver, aspectInstanceInfo)
            {
                this.parent = aspectWeaver;
            }

            public override bool Validate()
            {
                if (!base.Validate())
                    return false;

                FieldDefDeclaration field = this.TargetElement as FieldDefDeclaration;
                // A const field is dropped with warning LA0116, and Validate returns false so no
                // transformation is provided for it.
                if (field != null && field.IsConst)
                {
                    AspectWeaverMessageSource.Instance.Write(this.SymAspectInstance, SeverityType.Warning, "LA0116", this.AspectWeaver.GetAspectDisplayName(), field);
                    return false;
                }

                return true;
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // Create transformation targeting fields.
                IMember targetMember = (IMember) this.TargetElement;

                // When AppliesToMember returns false, nothing at all is added for this target.
                if (!this.parent.advices.AppliesToMember(targetMember, this.AspectWeaver.CompilerAdapterService))
                    return;

                FieldDefDeclaration backingField = null;
                // A field target is its own backing field.
                if ((targetMember as FieldDefDeclaration) != null)
                {
                    backingField = (FieldDefDeclaration) targetMember;
                }
                else
                {
                    PropertyDeclaration targetProperty = targetMember as PropertyDeclaration;
                    // For a property, the compiler adapter is asked for the backing field, and its
                    // result is passed on as is.
                    if (targetProperty != null)
                        backingField = this.AspectWeaver.CompilerAdapterService.GetBackingField(targetProperty);
                }

                AspectWeaverTransformationInstance transformationInstance = this.parent.transformation.CreateInstance(this, targetMember, backingField);
                adder.Add((IMetadataDeclaration) this.TargetElement, transformationInstance);
            }
        }

        private class Assets
        {
            // Methods of ILocationInterceptionAspect
            public readonly MethodDefDeclaration OnGetValueMethod;
            public readonly MethodDefDeclaration OnSetValueMethod;
            public readonly MethodDefDeclaration OnInstanceLocationInitializedMethod;


            public Assets(ModuleDeclaration module)
            {
                INamedType @interface = (INamedType)module.Cache.GetType(typeof(ILocationInterceptionAspect));
                this.OnGetValueMethod = module.FindMethod(@interface, "OnGetValue").GetMethodDefinition();
                this.OnSetValueMethod = module.FindMethod(@interface, "OnSetValue").GetMethodDefinition();

                // OnInstanceLocationInitialized comes from a second interface,
                // IOnInstanceLocationInitializedAspect.
                INamedType interface3 = (INamedType)module.Cache.GetType(typeof(IOnInstanceLocationInitializedAspect));
                this.OnInstanceLocationInitializedMethod = module.FindMethod(interface3, "OnInstanceLocationInitialized").GetMethodDefinition();
            }
        }
    }
}
