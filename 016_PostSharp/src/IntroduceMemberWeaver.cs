/*
 * Weaves introduce-member advices. GetGroupingKey keys each advice by the event, property or
 * method it targets, and puts accessor methods under the key of their property or event. Each
 * resulting group builds one introducer from its first advice. Initialize must run before any
 * group initializes, because it resolves the CopyCustomAttributesAttribute type that the groups
 * use to find attributes to copy. At weaving time, each group casts its introducer according to
 * the target's token type and adds the produced transformation to the target's parent type.
 * ValidateAdvice rejects any advice whose target is not public.
 */
using System;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.User.Metrics;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;

internal class IntroduceMemberWeaver : AdviceWeaver
{

    /// <summary>
    /// Resolved in Initialize and read by GetCustomAttributes as the attribute type filter, so it
    /// is null until Initialize has run.
    /// </summary>
    IType introduceMemberAttribute;


    
    protected override void Initialize()
    {
        base.Initialize();


        this.RequiresRuntimeReflectionObject = false;
        

        ModuleDeclaration module = this.AspectWeaver.AspectType.Module;
        // Looks up CopyCustomAttributesAttribute in the aspect type's module through the module
        // cache; only target attributes of exactly this type are later collected for copying.
        this.introduceMemberAttribute = module.Cache.GetItem( () => (IType) module.FindType( typeof(CopyCustomAttributesAttribute) ) );

        // Recorded only for weavers that are not ignored; AddIfAbsent keeps a single entry however
        // many weavers initialize.
        if (!AspectWeaver.IsIgnored())
        {
            UsedFeatures.Set.AddIfAbsent("IntroduceMemberAdvice");
        }

        // Metric default: each advice counts as one line of code avoided.
        this.DefaultLinesOfCodeAvoided = 1;
    }


    protected override AdviceGroup CreateAdviceGroup()
    {
        return new IntroduceMemberAdviceGroup(this);
    }


    private class IntroduceMemberAdviceGroup : AdviceGroup
    {
        private readonly IntroduceMemberWeaver parent;

        /// <summary>
        /// Set once in Initialize to a MethodIntroducer, PropertyIntroducer or EventIntroducer,
        /// depending on the master target's token type; the ProvideTransformationsFor methods cast
        /// it back using that same token type.
        /// </summary>
        private MemberIntroducer indirectTransformation;


        public IntroduceMemberAdviceGroup(IntroduceMemberWeaver parent) : base(parent)
        {
            this.parent = parent;
        }


        protected override void Initialize()
        {
            base.Initialize();

            // The first advice is the master: its target, generic context and arguments define the
            // whole group, and accessor-level overrides are applied later in CreateAccessors.
            AdviceInfo adviceInfo = this.Advices[0];

            MetadataDeclaration masterTargetElement = adviceInfo.TargetElement;
            GenericMap masterGenericContext = adviceInfo.GenericContext;
            IIntroduceMemberAdviceProperties masterAdviceArgument;

            // An annotation means the advice came from a custom attribute, so its arguments are
            // rebuilt as a runtime IntroduceMemberAttribute from the annotation value; otherwise
            // the advice instance must itself implement the properties interface, or the cast
            // throws.
            if ( adviceInfo.Annotation != null )
            {
                masterAdviceArgument = CustomAttributeHelper.ConstructRuntimeObject<IntroduceMemberAttribute>( adviceInfo.Annotation.Value );
            }
            else
            {
                masterAdviceArgument = (IIntroduceMemberAdviceProperties) adviceInfo.AdviceInstance;
            }

            // The attribute collection passed here is null when the target carries no attribute to
            // copy.
            IntroduceMemberContext masterTransformation = new IntroduceMemberContext(
                masterGenericContext,
                masterAdviceArgument,
                this.GetCustomAttributes( masterTargetElement ));

            switch ( masterTargetElement.GetTokenType() )
            {

                case TokenType.MethodDef:
                    MethodDefDeclaration masterMethod = (MethodDefDeclaration) masterTargetElement;
                    this.indirectTransformation = new MethodIntroducer(
                        this.AdviceWeaver.AspectWeaver,
                        masterMethod,
                        masterTransformation);
                    break;

                case TokenType.Property:
                    PropertyDeclaration masterProperty = (PropertyDeclaration) masterTargetElement;

                    // Properties and events also get one context per accessor, so each accessor
                    // can carry its own arguments and copied attributes.
                    this.indirectTransformation = new PropertyIntroducer(
                        this.AdviceWeaver.AspectWeaver,
                        masterProperty,
                        masterTransformation,
                        this.CreateAccessors(masterTransformation.AdviceProperties, masterProperty, masterGenericContext));
                    break;


                case TokenType.Event:
                    EventDeclaration masterEvent = (EventDeclaration) masterTargetElement;
                    this.indirectTransformation = new EventIntroducer(
                        this.AdviceWeaver.AspectWeaver,
                        masterEvent,
                        masterTransformation,
                        this.CreateAccessors(masterTransformation.AdviceProperties, masterEvent, masterGenericContext));
                    break;

                default:
                    // Covers the same token types that GetGroupingKey accepts; any other target
                    // already fails there.
                    throw new AssertionFailedException("Unexpected target for handler IntroduceMemberAttribute.");

            }

            // Passed to the base group so it is prepared before ProvideTransformations runs.
            this.PrepareTransformation(this.indirectTransformation);
        }


        /// <summary>
        /// The list is created lazily, with capacity equal to the target's total attribute count,
        /// on the first matching attribute. When no attribute of the resolved type is present, the
        /// method returns null rather than an empty collection; otherwise CollectAttributeTargets
        /// resolves the found attributes against the target.
        /// </summary>
        private ICollection<AnnotationValue2> GetCustomAttributes(MetadataDeclaration targetElement)
        {
            List<IAnnotationValue> customAttributes = null;
            IEnumerator<CustomAttributeDeclaration> enumerator = targetElement.CustomAttributes.GetByTypeEnumerator( this.parent.introduceMemberAttribute );

            while ( enumerator.MoveNext() )
            {
                if (customAttributes == null)
                customAttributes = new List<IAnnotationValue>( targetElement.CustomAttributes.Count );
                customAttributes.Add( enumerator.Current );
            }

            if (customAttributes != null)
            {
                return CustomAttributeCopier.CollectAttributeTargets( customAttributes.ToArray(), targetElement);
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Builds one context per accessor semantic. An accessor takes the master arguments unless
        /// some advice in the group has an annotation targeting that accessor's method; the first
        /// such advice's values then replace them. Example: for a property with a getter and setter
        /// where only the setter is annotated, the getter uses the master arguments and the setter
        /// uses its own. The generic context is always the master's.
        /// </summary>
        private IntroduceMemberContextMap CreateAccessors( IIntroduceMemberAdviceProperties masterArgument, MethodGroupDeclaration propertyGroup, GenericMap masterGenericContext)
        {
            IntroduceMemberContextMap result = new IntroduceMemberContextMap(propertyGroup.Members.Count);

            foreach (MethodSemanticDeclaration semantic in propertyGroup.Members)
            {
                IIntroduceMemberAdviceProperties argument = masterArgument;

                foreach (AdviceInfo advice in this.Advices)
                {
                    // The object cast makes this a reference comparison between the annotation's
                    // target and the accessor method.
                    if (advice.Annotation != null && (object) advice.Annotation.TargetElement == semantic.Method) 
                    {
                        argument = CustomAttributeHelper.ConstructRuntimeObject<IntroduceMemberAttribute>(advice.Annotation.Value);
                        break;
                    }
                }

                result.Add(
                    semantic,
                    new IntroduceMemberContext(
                        masterGenericContext,
                        argument,
                        this.GetCustomAttributes(semantic.Method)));

            }

            return result;
        }
        

        public override void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder)
        {
            IType parentType = aspectWeaverInstance.TargetElement.ParentType;
            // A target with no parent type is reported as LA0088 and produces no transformation.
            if (parentType == null)
            {
                SdkMessages.Messages.Write(aspectWeaverInstance.TargetElement, SeverityType.Error, "LA0088", "IntroduceMember", aspectWeaverInstance.TargetElement.GetTokenType(), aspectWeaverInstance.TargetElement);
                return;
            }

            // Switches on the master advice's target, the same value Initialize switched on, so
            // the casts in the helpers match the introducer actually built.
            switch (this.MasterAdvice.TargetElement.GetTokenType())
            {
                case TokenType.MethodDef:
                    this.ProvideTransformationsForMethod(aspectWeaverInstance, adder);
                    break;

                case TokenType.Property:
                    this.ProvideTransformationsForProperty(aspectWeaverInstance, adder);
                    break;

                case TokenType.Event:
                    this.ProvideTransformationsForEvent(aspectWeaverInstance, adder);
                    break;

                default:
                    throw new AssertionFailedException("Unexpected target for handler IntroduceMemberAttribute.");

            }
        }

        private void ProvideTransformationsForEvent(AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder)
        {
            AspectWeaverTransformationInstance transformation2;

            transformation2 = ((EventIntroducer) this.indirectTransformation).CreateTransformation( aspectWeaverInstance, this.WeavingSymbolAttributes);
            // The transformation is registered on the parent type, with the dependency target at
            // type level; the property and method paths below do the same.
            adder.Add(aspectWeaverInstance.TargetElement.ParentType, transformation2, AspectDependencyTarget.Type);
        }


        private void ProvideTransformationsForProperty(AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder)
        {
            AspectWeaverTransformationInstance transformation2;

            transformation2 = ((PropertyIntroducer) this.indirectTransformation).CreateTransformation(aspectWeaverInstance, this.WeavingSymbolAttributes);
            adder.Add(aspectWeaverInstance.TargetElement.ParentType, transformation2, AspectDependencyTarget.Type);
        }


        private void ProvideTransformationsForMethod(AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder)
        {
            AspectWeaverTransformationInstance transformation = ((MethodIntroducer) this.indirectTransformation).CreateTransformation( aspectWeaverInstance,  this.WeavingSymbolAttributes);
            adder.Add(aspectWeaverInstance.TargetElement.ParentType, transformation, AspectDependencyTarget.Type);
        }
    }

    public override bool ValidateAdvice(AdviceInfo adviceInfo)
    {
        IMember member = (IMember) adviceInfo.TargetElement;
        // Any non-public target is reported as LA0087 and rejected before the base validation
        // runs; the cast assumes every target is a member.
        if (member.Visibility != Visibility.Public)
        {
            SdkMessages.Messages.Write(MessageLocation.Of(adviceInfo.TargetElement), SeverityType.Error, "LA0087", adviceInfo.GetAdviceName(), adviceInfo.TargetElement);
            return false;
        }
        
        return base.ValidateAdvice(adviceInfo);
    }

    protected override AdviceGroupingKey GetGroupingKey(AdviceInfo adviceInfo)
    {
        // Properties and events are keyed by kind and name. A method that is an accessor gets its
        // owner's key, so its advice joins the group of that property or event. Example: an advice
        // on get_Foo of property Foo gets "property:Foo" with false, while an advice on Foo itself
        // gets "property:Foo" with true.
        switch ( adviceInfo.TargetElement.GetTokenType() )
        {

            case TokenType.Event:
                return new AdviceGroupingKey("event:" + ((EventDeclaration) adviceInfo.TargetElement).Name, true);

            case TokenType.MethodDef:
                MethodDefDeclaration method = (MethodDefDeclaration) adviceInfo.TargetElement;

                // Properties are searched before events, and the first owner found wins; only the
                // declaring type's own properties and events are checked.
                foreach (PropertyDeclaration property in method.DeclaringType.Properties)
                {
                    if (property.Members.GetByMethod(method) != null)
                    {
                        return new AdviceGroupingKey("property:" + property.Name, false);
                    }
                }

                foreach (EventDeclaration ev in method.DeclaringType.Events )
                {
                    if (ev.Members.GetByMethod(method) != null)
                    {
                        return new AdviceGroupingKey("event:" + ev.Name, false);
                    }
                }

                // No group:
                return new AdviceGroupingKey("", true);
                
            case TokenType.Property:
                return new AdviceGroupingKey("property:" + ((PropertyDeclaration) adviceInfo.TargetElement).Name, true);

            default:
                throw new AssertionFailedException("Unexpected target for handler IntroduceMemberAttribute.");
        }
    }

}
