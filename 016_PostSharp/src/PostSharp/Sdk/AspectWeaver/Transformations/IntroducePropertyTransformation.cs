/*
 * Adds a property taken from an aspect to a target type during weaving. The transformation keeps
 * the source property and the introduction settings, and CreateInstance binds them to a weaver
 * instance whose Implement does the work. Implement looks for a property with the same name and
 * parameter list, settles any clash through the attribute's OverrideAction, and gets the accessor
 * map from GetMethodSemantics. When the target does not declare the property, Implement builds
 * one, copying name, calling convention, attributes, default value, type and parameters, and
 * attaches each woven accessor. When it does, Implement weaves only the accessor bodies and copies
 * the listed attributes onto the existing property.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure;


namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal class IntroducePropertyTransformation : IntroduceMemberTransformation
    {
        /// <summary>
        /// Template property; its parameter list is what tells indexers with the same name apart.
        /// </summary>
        private readonly PropertyDeclaration sourceProperty;
        /// <summary>
        /// Settings for the whole introduction: its Attribute holds OverrideAction, and
        /// CopyCustomAttributeInfos lists the attributes copied to the result.
        /// </summary>
        private readonly IntroduceMemberStaticInfo parentIntroduceMemberStaticInfo;
        /// <summary>
        /// Per-accessor settings used by GetMethodSemantics to build the get and set map.
        /// </summary>
        private readonly IntroduceMemberStaticInfoDictionary membersIntroduceMemberStaticInfo;

        public IntroducePropertyTransformation(AspectWeaver parentAspectWeaver, PropertyDeclaration sourceProperty, IntroduceMemberStaticInfo parentIntroduceMemberStaticInfo, IntroduceMemberStaticInfoDictionary membersIntroduceMemberStaticInfo)
            : base(parentAspectWeaver, sourceProperty.Name)
        {
            this.sourceProperty = sourceProperty;
            this.parentIntroduceMemberStaticInfo = parentIntroduceMemberStaticInfo;
            this.membersIntroduceMemberStaticInfo = membersIntroduceMemberStaticInfo;

        }


        public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance)
        {
            return new IntroducePropertyTransformationInstance(this, aspectWeaverInstance);
        }

        /// <summary>
        /// The semantic argument is ignored, so getter and setter share one display name.
        /// </summary>
        public override string GetDisplayName(MethodSemantics semantic)
        {
            return string.Format("Introduce property {0}", this.sourceProperty.Name);
        }

        class IntroducePropertyTransformationInstance : IntroduceMemberTransformationInstance
        {
            private readonly IntroducePropertyTransformation parent;


            public IntroducePropertyTransformationInstance(IntroducePropertyTransformation parent, AspectWeaverInstance aspectWeaverInstance)
                : base(parent, aspectWeaverInstance)
            {
                this.parent = parent;
            }

            public override void Implement(AspectInfrastructure.TransformationContext context)
            {
                TypeDefDeclaration targetType = (TypeDefDeclaration)context.TargetElement;

                // Passing the parameter list means an indexer this[int] and one this[string] are
                // found separately. The match can still be declared on a base type rather than on
                // targetType.
                GenericPropertyReference hostingProperty = targetType.FindProperty(parent.sourceProperty.Name, parent.sourceProperty.Parameters);

                // Manage conflicts.
                if (hostingProperty != null)
                {
                    // Ignore drops the introduction silently whenever a matching property already
                    // exists.
                    if (parent.parentIntroduceMemberStaticInfo.Attribute.OverrideAction == MemberOverrideAction.Ignore)
                        return;

                    // Fail reports LA0060 with the property name, the target and the type that
                    // declares the existing property.
                    if (parent.parentIntroduceMemberStaticInfo.Attribute.OverrideAction == MemberOverrideAction.Fail)
                    {
                        AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0060",
                                                                 parent.sourceProperty.Name, targetType,
                                                                 hostingProperty.Property.DeclaringType);
                        return;
                    }

                    // A matching property of another type cannot be reused. OverrideOrIgnore
                    // returns quietly, while every other remaining action reports LA0063 first.
                    if (!hostingProperty.GetPropertyType(targetType).Equals(parent.sourceProperty.PropertyType))
                    {
                        if (parent.parentIntroduceMemberStaticInfo.Attribute.OverrideAction != MemberOverrideAction.OverrideOrIgnore)
                            AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0063",
                                                                     parent.sourceProperty.Name, targetType,
                                                                     hostingProperty.Property.DeclaringType);

                        return;
                    }
                }

                IntroduceMemberInfoDictionary introducedMethodInfo = GetMethodSemantics(targetType, parent.sourceProperty,
                                                                                        this.parent.
                                                                                            membersIntroduceMemberStaticInfo);

                // A null map means there are no accessors to weave, so nothing is added.
                if ( introducedMethodInfo == null )
                    return;

                // True when nothing was found or the match is inherited. In the inherited case the
                // new property declared on targetType hides the base one, hence the Override label
                // below.
                if (hostingProperty == null || hostingProperty.Property.DeclaringType != targetType)
                {

                    if (context.MustAddSymJoinPoint)
                    {
                        if (hostingProperty == null)
                            this.AddSymJoinPoint(context, "Introduce property " + parent.sourceProperty.Name);
                        else
                            this.AddSymJoinPoint(context, "Override property " + parent.sourceProperty.Name);
                    }

                    // The calling convention follows the source property, so an instance property
                    // keeps its has-this flag; parameters are filled in below.
                    PropertyDeclaration newHostingProperty = new PropertyDeclaration
                                                                 {
                                                                     Name = parent.sourceProperty.Name,
                                                                     CallingConvention = parent.sourceProperty.CallingConvention,
                                                                     Attributes = parent.sourceProperty.Attributes
                                                                 };

                    // The property is attached before its Module is read for the translations and
                    // clones that follow.
                    targetType.Properties.Add(newHostingProperty);

                    // A source property without a default value leaves the new one without a
                    // default value.
                    if (parent.sourceProperty.DefaultValue != null)
                        newHostingProperty.DefaultValue = parent.sourceProperty.DefaultValue.Clone(newHostingProperty.Module);
                    newHostingProperty.PropertyType = parent.sourceProperty.PropertyType.TranslateType(newHostingProperty.Module);
                    // Capacity is set to the source count. Each parameter type is then translated
                    // into the target module in order, which keeps the same signature that
                    // FindProperty matched on.
                    newHostingProperty.Parameters.Capacity = parent.sourceProperty.Parameters.Count;
                    foreach (ITypeSignature parameter in parent.sourceProperty.Parameters)
                        newHostingProperty.Parameters.Add(parameter.TranslateType(newHostingProperty.Module));

                    foreach (KeyValuePair<MethodSemanticDeclaration, IntroduceMemberInfo> pair in introducedMethodInfo)
                    {
                        // Each accessor is woven into targetType and then linked to the new
                        // property under the same semantic, with the source semantic's attributes
                        // cloned.
                        MethodDefDeclaration method = ImplementMethod(context, targetType, pair.Key.Method, pair.Value);

                        MethodSemanticDeclaration methodSemantic = new MethodSemanticDeclaration(pair.Key.Semantic,
                                                                                                 method);

                        newHostingProperty.Members.Add(methodSemantic);

                        CodeModel.Collections.CollectionHelper.AddRangeCloned(pair.Key.CustomAttributes, methodSemantic.CustomAttributes, newHostingProperty.Module);
                    }

                    // Attributes listed in CopyCustomAttributeInfos go onto the newly built
                    // property.
                    CopyCustomAttributesHelper.CopyCustomAttributes(parent.parentIntroduceMemberStaticInfo.CopyCustomAttributeInfos, newHostingProperty);
                }
                else
                {
                    // Implement methods on the child property.
                    foreach (KeyValuePair<MethodSemanticDeclaration, IntroduceMemberInfo> pair in introducedMethodInfo)
                    {
                        // Implement them on the child property.
                        ImplementMethod(context, targetType, pair.Key.Method, pair.Value);
                    }

                    // Reached only when targetType already declares the property, so the listed
                    // attributes are copied onto that existing declaration.
                    CopyCustomAttributesHelper.CopyCustomAttributes( parent.parentIntroduceMemberStaticInfo.CopyCustomAttributeInfos, hostingProperty.Property );

                }
            }
        }
    }
}
