/*
 * Weaves advice that introduces a public method, property or event of the aspect into the type the
 * aspect is applied to. Advices are grouped by key so that an accessor joins the same key string
 * as its property or event. Each group builds one introduction transformation, from the settings
 * and copy-custom-attributes annotations of its first advice and, for a property or event, from
 * per-accessor settings. For every aspect instance, the group adds an instance of that
 * transformation to the type that declares the instance's target, or reports LA0088 when there is
 * none. Groups read the attribute type that the weaver's Initialize stores.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using static PostSharp.Sdk.User.Metrics;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    internal class IntroduceMemberAdviceWeaver : AdviceWeaver
    {
        /// <summary>
        /// Set in Initialize from the aspect's module. GetCopyCustomAttributesInfo in each group
        /// uses it to pick the CopyCustomAttributes annotations off an element.
        /// </summary>
        private IType copyCustomAttributesAttributeType;

        protected override void Initialize()
        {
            base.Initialize();
            this.RequiresRuntimeReflectionObject = false;
            var module = this.AspectWeaver.AspectType.Module;

            // The lookup goes through the module's cache rather than calling FindType directly.
            this.copyCustomAttributesAttributeType =
                module.Cache.GetItem(() => (IType) module.FindType(typeof(CopyCustomAttributesAttribute)));

            // Feature usage is recorded only when implementation metrics are enabled. AddIfAbsent
            // keeps a single entry however many weavers initialize.
            if (!this.AspectWeaver.ImplementationMetricsDisabled)
            {
                CompilerUsage.UsedFeatures.Set.AddIfAbsent("IntroduceMemberAdvice");
            }

            this.DefaultLinesOfCodeAvoided = 1;
        }

        protected override AdviceGroup CreateAdviceGroup()
        {
            return new IntroduceMemberAdviceGroup(this);
        }

        /// <summary>
        /// Only public aspect members can be introduced. Any other visibility emits error LA0087,
        /// naming the advice and the member, and rejects the advice without running the base
        /// checks.
        /// </summary>
        public override bool ValidateAdvice(AdviceInfo adviceInfo)
        {
            IMember member = (IMember) adviceInfo.TargetElement;
            if (member.Visibility != Visibility.Public)
            {
                AspectWeaverMessageSource.Instance.Write(
                    MessageLocation.Of(adviceInfo.TargetElement),
                    SeverityType.Error,
                    "LA0087",
                    adviceInfo.AdviceName,
                    adviceInfo.TargetElement);
                return false;
            }

            return base.ValidateAdvice(adviceInfo);
        }

        /// <summary>
        /// Gives the key that groups advices. An accessor gets the same key string as its owning
        /// property or event, so "property:Name" serves both a property and its getter. The flag is
        /// true for the property or event itself and for a standalone method, and false for an
        /// accessor.
        /// </summary>
        protected override AdviceGroupingKey GetGroupingKey(AdviceInfo adviceInfo)
        {
            switch (adviceInfo.TargetElement.GetTokenType())
            {
                case TokenType.Event:
                    return new AdviceGroupingKey("event:" + ((EventDeclaration) adviceInfo.TargetElement).Name, true);

                case TokenType.MethodDef:

                    var method = (MethodDefDeclaration) adviceInfo.TargetElement;

                    // Properties are searched before events, and the first member whose semantics
                    // include this method wins.
                    foreach (PropertyDeclaration property in method.DeclaringType.Properties)
                    {
                        if (property.Members.GetByMethod(method) != null)
                        {
                            return new AdviceGroupingKey("property:" + property.Name, false);
                        }
                    }

                    foreach (EventDeclaration eventDeclaration in method.DeclaringType.Events)
                    {
                        if (eventDeclaration.Members.GetByMethod(method) != null)
                        {
                            return new AdviceGroupingKey("event:" + eventDeclaration.Name, false);
                        }
                    }

                    // A method that belongs to no property or event gets the empty key string.
                    return new AdviceGroupingKey("", true);

                case TokenType.Property:
                    return new AdviceGroupingKey("property:" + ((PropertyDeclaration) adviceInfo.TargetElement).Name, true);

                default:
                    throw new AssertionFailedException("Unexpected target for handler IntroduceMemberAttribute.");
            }
        }

        /// <summary>
        /// Builds one transformation in Initialize and reuses it for each aspect instance in
        /// ProvideTransformations. The Provide methods cast it to the concrete class chosen from
        /// the master advice's target kind, the same kind the switch in Initialize used.
        /// </summary>
        private class IntroduceMemberAdviceGroup : AdviceGroup
        {
            private readonly IntroduceMemberAdviceWeaver parent;
            private IntroduceMemberTransformation transformation;

            public IntroduceMemberAdviceGroup(IntroduceMemberAdviceWeaver parent) : base(parent)
            {
                this.parent = parent;
            }

            protected override void Initialize()
            {
                base.Initialize();

                // Member-wide settings come from the first advice. Per-accessor settings are read
                // from the group's annotated advices in GetIntroduceMemberStaticInfoDictionary.
                var masterAdvice = this.Advices[0];
                var targetElement = masterAdvice.TargetElement;
                var genericContext = masterAdvice.GenericContext;
                IIntroduceMemberAdviceProperties properties;

                // An annotation-based advice has its IntroduceMemberAttribute rebuilt from the
                // annotation value. Otherwise the advice instance itself must implement the
                // properties interface, or the cast throws.
                if (masterAdvice.Annotation != null)
                {
                    properties = masterAdvice.Annotation.Value.ConstructRuntimeObject<IntroduceMemberAttribute>();
                }
                else
                {
                    properties = (IIntroduceMemberAdviceProperties) masterAdvice.AdviceInstance;
                }

                IntroduceMemberStaticInfo memberStaticInfo = new IntroduceMemberStaticInfo(
                    genericContext,
                    properties,
                    this.GetCopyCustomAttributesInfo(targetElement));

                switch (targetElement.GetTokenType())
                {
                    case TokenType.MethodDef:

                        var method = (MethodDefDeclaration) targetElement;
                        this.transformation = new IntroduceMethodTransformation(
                            this.AdviceWeaver.AspectWeaver,
                            method,
                            memberStaticInfo);
                        break;

                    case TokenType.Property:

                        var property = (PropertyDeclaration) targetElement;
                        // Properties and events also get a per-accessor dictionary, whose default
                        // settings are the member's own.
                        this.transformation = new IntroducePropertyTransformation(
                            this.AdviceWeaver.AspectWeaver,
                            property,
                            memberStaticInfo,
                            this.GetIntroduceMemberStaticInfoDictionary(memberStaticInfo.Properties, property, genericContext));
                        break;

                    case TokenType.Event:

                        var eventDeclaration = (EventDeclaration) targetElement;
                        this.transformation = new IntroduceEventTransformation(
                            this.AdviceWeaver.AspectWeaver,
                            eventDeclaration, 
                            memberStaticInfo,
                            GetIntroduceMemberStaticInfoDictionary(memberStaticInfo.Properties, eventDeclaration, genericContext));
                        break;

                    default:
                        throw new AssertionFailedException("Unexpected target for handler IntroduceMemberAttribute.");

                }

                // Prepared once here, the transformation is later shared by every aspect instance
                // of the group.
                this.PrepareTransformation(this.transformation);
            }

            /// <summary>
            /// Turns the element's CopyCustomAttributes annotations into copy infos, and returns
            /// null rather than an empty collection when there are none. The list is created only
            /// on the first match and sized to the element's total attribute count, an upper bound
            /// on the matches.
            /// </summary>
            private ICollection<CopyCustomAttributesInfo> GetCopyCustomAttributesInfo(MetadataDeclaration targetElement)
            {
                List<IAnnotationValue> copyCustomAttributesAnnotations = null;

                IEnumerator<CustomAttributeDeclaration> annotations =
                    targetElement.CustomAttributes.GetByTypeEnumerator(this.parent.copyCustomAttributesAttributeType);

                while (annotations.MoveNext())
                {
                    if (copyCustomAttributesAnnotations == null)
                    {
                        copyCustomAttributesAnnotations = new List<IAnnotationValue>(targetElement.CustomAttributes.Count);
                    }

                    copyCustomAttributesAnnotations.Add(annotations.Current);
                }

                if (copyCustomAttributesAnnotations != null)
                {
                    return CopyCustomAttributesHelper.GetCustomAttributesInfos(
                        copyCustomAttributesAnnotations.ToArray(),
                        targetElement);
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// Builds one entry per accessor. Each entry takes the settings of the first advice
            /// whose annotation targets that accessor's method, and otherwise falls back to the
            /// defaults. For a property whose setter alone carries its own IntroduceMember
            /// annotation, the setter's entry uses that attribute and the getter's entry uses the
            /// property's settings. Every entry gets the accessor's own copy-attribute infos.
            /// </summary>
            private IntroduceMemberStaticInfoDictionary GetIntroduceMemberStaticInfoDictionary(
                IIntroduceMemberAdviceProperties defaultProperties,
                MethodGroupDeclaration methodGroup,
                GenericMap genericContext)
            {
                IntroduceMemberStaticInfoDictionary result = new IntroduceMemberStaticInfoDictionary(methodGroup.Members.Count);

                foreach (MethodSemanticDeclaration m in methodGroup.Members)
                {
                    IIntroduceMemberAdviceProperties properties = defaultProperties;

                    foreach (AdviceInfo adviceInfo in this.Advices)
                    {
                        // The object casts force a reference comparison, so only the very same
                        // method declaration matches.
                        if (adviceInfo.Annotation != null && (object) adviceInfo.Annotation.TargetElement == (object) m.Method)
                        {
                            properties = adviceInfo.Annotation.Value.ConstructRuntimeObject<IntroduceMemberAttribute>();
                            break;
                        }
                    }

                    result.Add(
                        m, 
                        new IntroduceMemberStaticInfo(
                            genericContext,
                            properties,
                            this.GetCopyCustomAttributesInfo(m.Method))); 
                }

                return result;
            }

            /// <summary>
            /// ParentType is null when the instance's target is not inside a type. In that case
            /// LA0088 is reported with the target's kind and nothing is added.
            /// </summary>
            public override void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder)
            {
                ITypeSignature targetTypeSignature = aspectWeaverInstance.TargetElement.ParentType;

                if (targetTypeSignature == null)
                {
                    AspectWeaverMessageSource.Instance.Write(
                        aspectWeaverInstance.TargetElement,
                        SeverityType.Error,
                        "LA0088",
                        "IntroduceMember",
                        aspectWeaverInstance.TargetElement.GetTokenType(),
                        aspectWeaverInstance.TargetElement);
                    return;
                }

                // Dispatches on the master advice's kind, not the instance's target, so the cast
                // in each Provide method matches the transformation built in Initialize.
                switch (this.MasterAdvice.TargetElement.GetTokenType())
                {
                    case TokenType.MethodDef:
                        this.ProvideMethodTransformation(aspectWeaverInstance, adder);
                        break;
                    case TokenType.Property:
                        this.ProvidePropertyTransformation(aspectWeaverInstance, adder);
                        break;
                    case TokenType.Event:
                        this.ProvideEventTransformation(aspectWeaverInstance, adder);
                        break;
                    default:
                        throw new AssertionFailedException("Unexpected target for handler IntroduceMemberAttribute.");
                }
            }

             /// <summary>
             /// Creates this aspect instance's share of the event introduction, carrying the
             /// group's weaving symbol attributes.
             /// </summary>
             private void ProvideEventTransformation(
                AspectWeaverInstance aspectWeaverInstance,
                AspectWeaverTransformationAdder transformationInstances)
            {
                var instance =
                    ((IntroduceEventTransformation) this.transformation).CreateInstance(
                        aspectWeaverInstance,
                        this.WeavingSymbolAttributes);
                // Registered against the declaring type with a Type dependency target, so ordering
                // with other aspects is resolved at type level.
                transformationInstances.Add((IMetadataDeclaration) aspectWeaverInstance.TargetElement.ParentType, instance, AspectDependencyTarget.Type);
            }

            /// <summary>
            /// Does the same as the event case, for the property transformation and its
            /// per-accessor settings.
            /// </summary>
            private void ProvidePropertyTransformation(
                AspectWeaverInstance aspectWeaverInstance,
                AspectWeaverTransformationAdder transformationInstances)
            {
                AspectWeaverTransformationInstance instance =
                        ((IntroducePropertyTransformation) this.transformation).CreateInstance(
                        aspectWeaverInstance,
                        this.WeavingSymbolAttributes);
                transformationInstances.Add((IMetadataDeclaration) aspectWeaverInstance.TargetElement.ParentType, instance, AspectDependencyTarget.Type);
            }

            /// <summary>
            /// Does the same as the event case, for an introduced method.
            /// </summary>
            private void ProvideMethodTransformation(
                AspectWeaverInstance aspectWeaverInstance,
                AspectWeaverTransformationAdder transformationInstances)
            {
                var instance = ((IntroduceMethodTransformation) this.transformation).CreateInstance(
                                                             aspectWeaverInstance,
                                                             this.WeavingSymbolAttributes);
                // Like the other cases, adds the instance to the declaring type, not to the target
                // element itself.
                transformationInstances.Add((IMetadataDeclaration) aspectWeaverInstance.TargetElement.ParentType, instance, AspectDependencyTarget.Type);
            }
        }
    }
}
