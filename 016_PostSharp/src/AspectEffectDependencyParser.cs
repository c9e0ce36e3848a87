/*
 * Turns an AspectEffectDependencyAttribute into a dependency condition on the effect that the
 * attribute names.
 */
using System;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.User.Metrics;

sealed class AspectEffectDependencyParser : AspectDependencyAttributeParser
{
    #region Methods

    public sealed override Type GetAttributeType()
    {
        return typeof(PostSharp.Aspects.Dependencies.AspectEffectDependencyAttribute);
    }

    protected sealed override AspectDependencyCondition ParseCondition( PostSharp.Aspects.Dependencies.AspectDependencyAttribute attributeInstance, ModuleDeclaration module )
    {
        // Marks the feature as used in the metrics set; later parses leave the set unchanged.
        UsedFeatures.Set.AddIfAbsent("AspectEffectDependency");

        // The cast throws InvalidCastException if an attribute of any other type is passed in.
        return new AspectEffectDependencyCondition( ((PostSharp.Aspects.Dependencies.AspectEffectDependencyAttribute)attributeInstance).Effect );
    }

    #endregion
}
