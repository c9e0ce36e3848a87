/*
 * Weaves location-interception advices into fields and properties: handlers for getting a value,
 * setting a value and initializing an instance location, each declared as an aspect method. The
 * weaver resolves the argument types once in Initialize and validates each advice method. Each
 * group then collects its handlers into one LocationInterceptionAdvices set and builds one shared
 * transformation from it. ProvideTransformations runs for each matched field or property. It skips
 * members the handlers do not apply to, works out the backing field and adds a transformation
 * instance on the member itself.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.AspectWeaver.Transformations;
using AdviceInstance = PostSharp.Sdk.AspectWeaver.Transformations.AdviceInstance;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using static PostSharp.Sdk.User.Metrics;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    internal class LocationInterceptionAdviceWeaver : GroupingAdviceWeaver
    {
        /// <summary>
        /// These resolved types are used by ValidateAdvice (through the void return check) and by
        /// the nested group's legacy-parameter checks.
        /// </summary>
        private ITypeSignature locationInterceptionArgsType;
        private ITypeSignature locationInitializationArgsType;
        private ITypeSignature onInstanceLocationInitializedAdvice;
        private ITypeSignature voidType;

        protected override void Initialize()
        {
            base.Initialize();

            this.RequiresRuntimeReflectionObject = false;

            var module = this.AspectWeaver.Module;
            this.locationInterceptionArgsType = module.Cache.GetItem(() => module.FindType(typeof(LocationInterceptionArgs)));
            this.locationInitializationArgsType = module.Cache.GetItem(() => module.FindType(typeof(OnInstanceLocationInitializedArgs)));
            this.onInstanceLocationInitializedAdvice = module.Cache.GetItem(() => module.FindType(typeof(OnInstanceLocationInitializedAdvice)));
            this.voidType = module.Cache.GetIntrinsic(IntrinsicType.Void);

            if (!this.AspectWeaver.ImplementationMetricsDisabled)
            {
                CompilerUsage.UsedFeatures.Set.AddIfAbsent("LocationInterceptionAdvice");
            }
        }

        /// <summary>
        /// The checks run in this order: the target must be a method (LA0084), it must return void
        /// (LA0144) and it must be public (LA0087). The first check that fails stops validation.
        /// </summary>
        public override bool ValidateAdvice(AdviceInfo adviceInfo)
        {
            var customAttribute = adviceInfo.Annotation;
            var targetMethod = customAttribute.TargetElement as MethodDefDeclaration;
            if (targetMethod == null)
            {
                AspectWeaverMessageSource.Instance.Write(
                    customAttribute,
                    SeverityType.Error,
                    "LA0084",
                    customAttribute.Value.Constructor.DeclaringType,
                    customAttribute.TargetElement);

                return false;
            }

            if (!targetMethod.ReturnType.Equals(this.voidType))
            {
                AspectWeaverMessageSource.Instance.Write(
                    customAttribute,
                    SeverityType.Error,
                    "LA0144",
                    customAttribute.Value.Constructor.DeclaringType,
                    customAttribute.TargetElement);
                return false;
            }

            if (targetMethod.Visibility != Visibility.Public)
            {
                AspectWeaverMessageSource.Instance.Write(
                    customAttribute,
                    SeverityType.Error,
                    "LA0087",
                    customAttribute.Value.Constructor.DeclaringType,
                    customAttribute.TargetElement);
                return false;
            }


            return base.ValidateAdvice(adviceInfo);
        }


        protected override AdviceGroup CreateAdviceGroup()
        {
            return new LocationInterceptionAdviceGroup(this);
        }

        private class LocationInterceptionAdviceGroup : PointcutAwareAdviceGroup
        {
            private LocationInterceptionTransformation transformation;
            private SymJoinPointAttributes getterSymAttributes;
            private SymJoinPointAttributes setterSymAttributes;
            private SymJoinPointAttributes initializedSymAttributes;
            private LocationInterceptionAdvices advices;
            private readonly LocationInterceptionAdviceWeaver locationInterceptionParent;

            /// <summary>
            /// The pointcut matches fields and properties of any visibility, scope, virtuality and
            /// generation. Abstract members and literal (constant) members are excluded.
            /// </summary>
            public LocationInterceptionAdviceGroup(LocationInterceptionAdviceWeaver parent)
                : base(parent,
                       MulticastTargets.Field | MulticastTargets.Property,
                       MulticastAttributes.AnyVisibility | MulticastAttributes.AnyScope | MulticastAttributes.NonAbstract |
                       MulticastAttributes.AnyVirtuality | MulticastAttributes.Managed | MulticastAttributes.NonLiteral |
                       MulticastAttributes.AnyGeneration)
            {
                this.SupportsAdviceParameters = true;
                // The advice set holds a reference back to this group. It is filled by SetHandler
                // in Initialize.
                this.advices = new LocationInterceptionAdvices { AdviceGroup = this };
                this.locationInterceptionParent = parent;
            }


            protected override void Initialize()
            {
                base.Initialize();
                // The handler slot is chosen by the full name of the advice attribute's declaring
                // type, and advices of any other type are ignored. If two advices fill the same
                // slot, SetHandler reports LA0059, the later one replaces the earlier, and its
                // weaving-symbol attributes are kept.
                foreach (AdviceInfo annotation in this.Advices)
                {
                    switch (annotation.Annotation.Value.Constructor.DeclaringType.Name)
                    {
                        case "PostSharp.Aspects.Advices.OnLocationGetValueAdvice":
                            this.SetHandler(ref this.advices.Get, annotation);
                            this.getterSymAttributes = annotation.SymAttributes;
                            break;
                        case "PostSharp.Aspects.Advices.OnLocationSetValueAdvice":
                            this.SetHandler(ref this.advices.Set, annotation);
                            this.setterSymAttributes = annotation.SymAttributes;
                            break;
                        case "PostSharp.Aspects.Advices.OnInstanceLocationInitializedAdvice":
                            this.SetHandler(ref this.advices.OnInstanceInitialized, annotation);
                            this.initializedSymAttributes = annotation.SymAttributes;
                            break;
                    }
                }

                // The advice set is passed by reference to the single transformation shared by
                // every member this group matches.
                this.transformation = new LocationInterceptionTransformation(this.AdviceWeaver.AspectWeaver, ref this.advices);
                this.PrepareTransformation(this.transformation);
            }

            /// <summary>
            /// A legacy parameter must be OnInstanceLocationInitializedArgs for the initialized
            /// advice and LocationInterceptionArgs for the get and set advices. Any other type
            /// reports LA0085.
            /// </summary>
            protected override bool ValidateLegacyParameter(AdviceInfo adviceInfo, ParameterDeclaration parameter)
            {
                ITypeSignature expectedParameterType;
                if (adviceInfo.AdviceType.Equals(this.locationInterceptionParent.onInstanceLocationInitializedAdvice))
                {
                    expectedParameterType = this.locationInterceptionParent.locationInitializationArgsType;
                }
                else
                {
                    expectedParameterType = this.locationInterceptionParent.locationInterceptionArgsType;
                }

                if (!parameter.ParameterType.Equals(expectedParameterType))
                {
                    AspectWeaverMessageSource.Instance.Write(
                        adviceInfo.TargetElement,
                        SeverityType.Error,
                        "LA0085",
                        adviceInfo.AdviceName,
                        adviceInfo.TargetElement);
                    return false;
                }

                return true;
            }



            protected override void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance,
                                                           PointcutMatch pointcutMatch,
                                                           AspectWeaverTransformationAdder adder)
            {
                IMember member = (IMember)pointcutMatch.TargetDeclaration;
                // Members that the collected handlers do not apply to, as judged with the compiler
                // adapter service, get no transformation.
                if (!advices.AppliesToMember(member, transformation.AspectWeaver.CompilerAdapterService))
                {
                    return;
                }


                // A field is its own backing field. For a property, the backing field is whatever
                // the compiler adapter service reports for it.
                FieldDefDeclaration backingField = null;
                FieldDefDeclaration field = member as FieldDefDeclaration;
                if (field != null)
                {
                    backingField = field;
                }
                else
                {
                    PropertyDeclaration property = member as PropertyDeclaration;
                    if (property != null)
                    {
                        backingField = this.transformation.AspectWeaver.CompilerAdapterService.GetBackingField(property);
                    }
                }

                AspectWeaverTransformationInstance instance = this.transformation.CreateInstance(
                    aspectWeaverInstance,
                    member,
                    backingField,
                    this.getterSymAttributes,
                    this.setterSymAttributes,
                    this.initializedSymAttributes);
                // The instance is registered on the intercepted member itself, not on its
                // declaring type.
                adder.Add((IMetadataDeclaration) member, instance);
            }

            /// <summary>
            /// Builds the AdviceInstance for one handler slot. A slot that is already filled is
            /// reported as LA0059 but is still overwritten. The analyzer's optimizations are stored
            /// as an int. Example: OnGetValue(LocationInterceptionArgs args) gives
            /// hasLegacyParameter true, while a method with no parameters gives false.
            /// </summary>
            private void SetHandler(ref AdviceInstance advice, AdviceInfo annotation)
            {
                if (advice.Method != null)
                {
                    AspectWeaverMessageSource.Instance.Write(annotation.Annotation,
                        SeverityType.Error,
                        "LA0059",
                        this.AdviceWeaver.AspectWeaver.AspectType,
                        advice.Method.Method.Name,
                        ((IMethod)annotation.Annotation.TargetElement).Name
                        );
                }

                MethodDefDeclaration methodDef = (MethodDefDeclaration)annotation.Annotation.TargetElement;
                LocationInterceptionAdviceOptimizations optimization =
                    LocationInterceptionAdviceAnalyzer.GetOptimizations(this.AdviceWeaver.AspectWeaver, methodDef);

                GenericMethodReference method = new GenericMethodReference(methodDef, annotation.GenericContext);
                bool hasLegacyParameter = method.Method.Parameters.Count > 0 &&
                                          this.IsLegacyParameterType(method.Method.Parameters[0].ParameterType);
                advice = new AdviceInstance(method, (int) optimization, annotation, hasLegacyParameter);
            }

            /// <summary>
            /// Either argument type is accepted here, whatever the advice kind. The kind-specific
            /// check is done in ValidateLegacyParameter.
            /// </summary>
            private bool IsLegacyParameterType(ITypeSignature parameterType)
            {
                return parameterType.Equals(this.locationInterceptionParent.locationInterceptionArgsType) ||
                       parameterType.Equals(this.locationInterceptionParent.locationInitializationArgsType);
            }
        }
    }
}
