/*
 * Introduces a property declared on an aspect type into a target type while the aspect is woven.
 * PropertyIntroducer holds the source property, the introduction's static info and a module-wide
 * set of resolved reflection types, and CreateTransformation wraps it in a
 * PropertyIntroductionInstance whose Implement does the work. Implement maps the source signature
 * through the generic map and looks for a matching property on the target. The override action
 * then decides whether to stop, report an error or go on. It then links the accessors, checks
 * indexer naming against DefaultMemberAttribute, and either declares a new property with cloned
 * accessors or clones accessors under an existing one.
 */
using PostSharp;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.WeavingSymbols;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DefaultMemberAttribute = System.Reflection.DefaultMemberAttribute;

/// <summary>
/// Per-property introducer; it keeps no per-weave state, so each CreateTransformation call yields
/// an instance that reads these fields.
/// </summary>
internal class PropertyIntroducer : MemberIntroducer
{
    /// <summary>
    /// Property on the aspect type whose signature, accessors, attributes and default value are
    /// copied to the target.
    /// </summary>
    private readonly PropertyDeclaration sourceProperty;
    /// <summary>
    /// Supplies the generic map, override action and attribute advices for this introduction.
    /// </summary>
    private readonly IntroduceMemberStaticInfo parentIntroduceMemberStaticInfo;
    /// <summary>
    /// Passed to LinkMembers to resolve the accessors that will be cloned.
    /// </summary>
    private readonly MembersIntroduceStaticInfo membersIntroduceMemberStaticInfo;
    private readonly ReflectionTypes reflectionTypes;

    public PropertyIntroducer(
        PostSharp.Sdk.AspectWeaver.AspectWeaver parentAspectWeaver,
        PropertyDeclaration sourceProperty,
        IntroduceMemberStaticInfo parentIntroduceMemberStaticInfo,
        MembersIntroduceStaticInfo membersIntroduceMemberStaticInfo)
        : base(parentAspectWeaver, sourceProperty.Name)
    {
        this.sourceProperty = sourceProperty;
        this.parentIntroduceMemberStaticInfo = parentIntroduceMemberStaticInfo;
        this.membersIntroduceMemberStaticInfo = membersIntroduceMemberStaticInfo;

        ModuleDeclaration module = AspectInfrastructureTask.Project.Module;
        // Fetches ReflectionTypes through the module cache, passing a factory that resolves them
        // against this same module.
        this.reflectionTypes = module.Cache.GetItem<ReflectionTypes>(() => new ReflectionTypes(module));
    }

    public AspectWeaverTransformationInstance CreateTransformation(
        AspectWeaverInstance aspectWeaverInstance,
        SymJoinPointAttributes symJoinPointAttributes)
    {
        // Each transformation shares this introducer's source property and settings; only the
        // weaver instance and join point attributes differ.
        return new PropertyIntroductionInstance(this, aspectWeaverInstance, symJoinPointAttributes);
    }

    public override string GetDisplayName(MethodSemantics semantics)
    {
        // Invariant culture keeps the display text independent of the build machine's locale.
        return string.Format(CultureInfo.InvariantCulture, "Introduces property {0}", this.sourceProperty.Name);
    }

    private class PropertyIntroductionInstance : MemberIntroductionInstance
    {
        private readonly PropertyIntroducer parent;

        public PropertyIntroductionInstance(PropertyIntroducer parent, AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes)
            : base(parent, aspectWeaverInstance, symJoinPointAttributes)
        {
            this.parent = parent;
        }

        public override void Implement(TransformationContext context)
        {
            // The cast assumes the transformation targets a type definition and throws if it does
            // not.
            TypeDefDeclaration targetType = (TypeDefDeclaration)context.TargetElement;

            IList<ITypeSignature> parameterTypes;
            ITypeSignature propertyTypeSignature;
            // Combines the introduction's generic map with the aspect type's generic context, so a
            // property typed T on a generic aspect closed as int is looked up and emitted as int.
            GenericMap mergedGenericMap = this.parent.parentIntroduceMemberStaticInfo.GetGenericMap()
                .Apply(this.AspectWeaverInstance.AspectType.GetGenericContext(GenericContextOptions.None));

            PropertyDeclaration sourceProperty = this.parent.sourceProperty;

            // With no mapping to apply, the source parameter list and type are used as they are.
            if (mergedGenericMap.IsEmpty)
            {
                parameterTypes = sourceProperty.Parameters;
                propertyTypeSignature = sourceProperty.PropertyType;
            }
            else
            {
                // One mapped signature per indexer parameter, in order, so FindProperty matches on
                // mapped types rather than the aspect's open ones.
                ITypeSignature[] translatedParameterTypes = new ITypeSignature[sourceProperty.Parameters.Count];
                for(int i = 0; i < translatedParameterTypes.Length; i++)
                {
                    translatedParameterTypes[i] = sourceProperty.Parameters[i].MapGenericArguments(mergedGenericMap);
                }

                parameterTypes = translatedParameterTypes;

                propertyTypeSignature = sourceProperty.PropertyType.MapGenericArguments(mergedGenericMap);
            }

            // Find source property.
            GenericPropertyReference existingProperty = targetType.FindProperty(sourceProperty.Name, parameterTypes);

            // Manage case of already existing properties.
            MemberOverrideAction overrideAction = this.parent.parentIntroduceMemberStaticInfo.GetIntroduceMemberTransformation().OverrideAction;

            // A property with the same name and parameter types already exists on the target or
            // one of its bases; the override action decides what happens.
            if (existingProperty != null)
            {
                // Ignore leaves the existing property untouched and adds nothing.
                if (overrideAction == MemberOverrideAction.Ignore)
                {
                    // Nothing to do, the presence of the member verifies the import condition.
                    return;
                }

                // Default forbids clashes: error LA0060 is reported at the existing property and
                // nothing is introduced.
                if (overrideAction == MemberOverrideAction.Default)
                {
                    Diagnostics2.Messages.Write(
                        existingProperty.Property,
                        SeverityType.Error,
                        "LA0060",
                        sourceProperty.Name,
                        targetType,
                        existingProperty.Property.DeclaringType);

                    return;
                }

                // Reached only for the override actions; the existing type is taken as seen from
                // the target type so generic bases compare correctly.
                if (!existingProperty.GetPropertyType(targetType).Equals(propertyTypeSignature))
                {
                    // The candidate property does not have a compatible type. There's nothing to do.
                    if (overrideAction != MemberOverrideAction.OverrideOrIgnore)
                    {
                        // Only OverrideOrIgnore skips a type mismatch silently; any other
                        // remaining action reports LA0063.
                        Diagnostics2.Messages.Write(
                            existingProperty.Property,
                            SeverityType.Error,
                            "LA0063",
                            this.parent.sourceProperty.Name,
                            targetType,
                            existingProperty.Property.DeclaringType);
                    }

                    return;
                }
            }

            // Clone accessors with re-mapping of generic arguments.
            AccessorMap linkedMembers
                = this.LinkMembers(targetType, sourceProperty, mergedGenericMap, this.parent.membersIntroduceMemberStaticInfo);

            // Nothing has been added to the target yet, so returning here leaves the type
            // unchanged.
            if (linkedMembers == null )
            {
                return;
            }

            // Set when an indexer is introduced into a type that has no DefaultMemberAttribute;
            // the attribute is added only after the property exists.
            bool addedDefaultMemberAttribute = false;

            // Only indexers are affected, since the type's DefaultMemberAttribute names the member
            // that indexer syntax resolves to.
            if (sourceProperty.Parameters.Count > 0)
            {
                IType defaultMemberAttributeType = this.parent.reflectionTypes.defaultMemberAttributeType;
                CustomAttributeDeclaration ca = targetType.CustomAttributes.GetOneByType(defaultMemberAttributeType);

                if (ca != null)
                {
                    DefaultMemberAttribute att = CustomAttributeHelper.ConstructRuntimeObject<DefaultMemberAttribute>(ca);
                    // For example, a type marked DefaultMember("Item") cannot also take an indexer
                    // named "Values".
                    if (sourceProperty.Name != att.MemberName)
                    {
                        // Default and OverrideOrFail turn the name clash into error LA0089; every
                        // other action just traces and skips the indexer.
                        if (overrideAction == MemberOverrideAction.Default || overrideAction == MemberOverrideAction.OverrideOrFail)
                        {
                            Diagnostics2.Messages.Write(sourceProperty, SeverityType.Error, "LA0089", sourceProperty.Name, targetType, att.MemberName, overrideAction);
                            return;
                        }
                        else
                        {
                            CoreTrace.AspectWeaver?.WriteLine("IntroduceMember: DefaultMemberAttribute points to a member with different name - the indexer from {0} will not be introduced.", parent.sourceProperty.Parent.Name);
                            return;
                        }
                    }
                }
                else
                {
                    addedDefaultMemberAttribute = true;
                }
            }

            // A new declaration is made when no property matches or the match is inherited; a
            // match declared on the target type itself only gets its accessors cloned.
            if (existingProperty == null || !ReferenceEquals(existingProperty.Property.DeclaringType, targetType))
            {
                // Add the JoinPoint after we know everything went fine.
                if (context.MustAddSymJoinPoint)
                {
                    // Add the symJoinPoint.
                    if (this.SymJoinPointAttributes.Description != null)
                    {
                        // We already have a JoinPoint symbol suggested by the aspect layer.
                        this.AddSymJoinPoint(context);
                    }
                    else if ( existingProperty == null)
                    {
                        // There is no existing property; we introduce one.
                        this.AddSymJoinPoint(context, "Introduces property " + sourceProperty.Name);
                    }
                    else
                    {
                        // We override the existing property.
                        this.AddSymJoinPoint(context, "Overrides property " + sourceProperty.Name);
                    }
                }

                // The source attribute flags are copied as is; the signature is filled in after
                // the property joins the type.
                PropertyDeclaration targetProperty = new PropertyDeclaration()
                {
                    Name = sourceProperty.Name,
                    CallingConvention = CallingConvention.Default,
                    Attributes = sourceProperty.Attributes
                };

                // Added to the type first, because the lines below clone and translate into
                // targetProperty.Module.
                targetType.Properties.Add(targetProperty);

                if (sourceProperty.DefaultValue != null)
                {
                    targetProperty.DefaultValue = sourceProperty.DefaultValue.Clone(targetProperty.Module);
                }

                // Translates the type into the target module before mapping generics, the same
                // order used for each parameter below.
                targetProperty.PropertyType = sourceProperty.PropertyType.TranslateType(targetProperty.Module).MapGenericArguments(mergedGenericMap);
                targetProperty.Parameters.Capacity = sourceProperty.Parameters.Count;
                foreach (ITypeSignature parameterType in sourceProperty.Parameters)
                {
                    targetProperty.Parameters.Add(parameterType.TranslateType(targetProperty.Module).MapGenericArguments(mergedGenericMap));
                }

                // Each linked accessor is cloned into the target type and attached with the same
                // semantic (getter, setter), copying the semantic's own custom attributes.
                foreach (KeyValuePair<MethodSemanticDeclaration, IntroductionTarget> pair in linkedMembers)
                {
                    // Clone methods.
                    MethodDefDeclaration clonedMethod = this.CloneMethod(
                        context,
                        targetType,
                        new GenericMethodReference( pair.Key.Method, mergedGenericMap ),
                        pair.Value,
                        false);

                    MethodSemanticDeclaration targetMethodSemantic = new MethodSemanticDeclaration(pair.Key.Semantic, clonedMethod);
                    targetProperty.Members.Add(targetMethodSemantic);
                    CollectionHelper.AddRangeClonedTo(pair.Key.CustomAttributes, targetMethodSemantic.CustomAttributes, targetProperty.Module);
                }

                // Attribute advices run after the accessors are attached, so they see the complete
                // property.
                CustomAttributeAdvices.ApplyAttributeAdvices(this.parent.parentIntroduceMemberStaticInfo.GetAttributeAdvices(), targetProperty);

                if (addedDefaultMemberAttribute)
                {
                    // Builds DefaultMember(name) with the source property name as its single
                    // memberName argument, so the introduced indexer becomes the type's default
                    // member.
                    IMethod ctor = this.parent.reflectionTypes.defaultMemberConstructor;

                    // Add property member name requirement
                    CustomAttributeDeclaration att = new CustomAttributeDeclaration(ctor);
                    att.ConstructorArguments.Capacity = 1;
                    att.ConstructorArguments.Add(
                        new MemberValuePair(
                            MemberKind.Parameter,
                            0,
                            "memberName",
                            new SerializedValue(SerializationType.GetSerializationType(this.parent.reflectionTypes.stringType), sourceProperty.Name))
                        );

                    targetType.CustomAttributes.Add(att);
                }

                // Add compiler-generated attribute
                CompilerGeneratedAttributeHelper.AddAttributes(targetProperty);

                // Copies nullable annotations from the source property.
                NullableAttributeCopier.CopyNullableAttributesFrom(sourceProperty, targetProperty);
            }
            else
            {
                // The property already belongs to the target type, so only the accessor bodies are
                // cloned and no new declaration or semantics are made.
                foreach (KeyValuePair<MethodSemanticDeclaration, IntroductionTarget> pair in linkedMembers)
                {
                    // Clone methods.
                    this.CloneMethod(
                        context,
                        targetType,
                        new GenericMethodReference(pair.Key.Method, mergedGenericMap),
                        pair.Value,
                        false);
                }

                // Advices go to the existing property, since no new declaration exists in this
                // branch.
                CustomAttributeAdvices.ApplyAttributeAdvices(this.parent.parentIntroduceMemberStaticInfo.GetAttributeAdvices(), existingProperty.Property);
            }
        }
    }

    /// <summary>
    /// Module-specific references to DefaultMemberAttribute and string used when reading or
    /// emitting the attribute.
    /// </summary>
    private sealed class ReflectionTypes
    {
        public readonly IMethod defaultMemberConstructor;
        public readonly IType defaultMemberAttributeType;
        public readonly IType stringType;

        public ReflectionTypes(ModuleDeclaration module)
        {
            // Resolves the DefaultMemberAttribute(string) constructor, the only one used for the
            // emitted attribute.
            this.defaultMemberConstructor = module.FindMethod(typeof(DefaultMemberAttribute).GetConstructor(new[] { typeof(string) }), BindingOptions.Default);
            this.defaultMemberAttributeType = module.FindType(typeof(DefaultMemberAttribute)).ToType();
            this.stringType = module.FindType(typeof(string)).ToType();
        }
    }
}
