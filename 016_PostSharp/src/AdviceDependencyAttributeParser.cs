/*
 * Turns an AdviceDependencyAttribute into an AdviceHandlerNameCondition keyed by the attribute's
 * AdviceMethodName, for the aspect dependency system that BuiltInAspectWeaverPlugIn binds this
 * parser to.
 */
using System;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.User.Metrics;

internal sealed class AdviceDependencyAttributeParser : AspectDependencyAttributeParser
{
    public override Type GetAttributeType()
    {
        return typeof(AdviceDependencyAttribute);
    }

    protected override AspectDependencyCondition ParseCondition( AspectDependencyAttribute attribute, ModuleDeclaration module )
    {
        UsedFeatures.Set.AddIfAbsent( "AdviceDependency" );
        // The cast assumes the caller passes an AdviceDependencyAttribute; any other attribute
        // type throws InvalidCastException here.
        return new AdviceHandlerNameCondition( ( (AdviceDependencyAttribute) attribute ).AdviceMethodName );
    }
}
