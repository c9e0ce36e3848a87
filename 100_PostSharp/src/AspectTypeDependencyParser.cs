using System;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using static PostSharp.Sdk.User.Metrics;

internal class AspectTypeDependencyParser : AspectDependencyAttributeParser
{
    /// <summary>
    /// Gets the type of the parsed attribute.
    /// </summary>
    public override Type GetAttributeType()
    {
        return typeof (AspectTypeDependencyAttribute);
    }


    /// <summary>
    /// Parses the action part of the dependency definition.
    /// </summary>
    protected override AspectDependencyCondition ParseCondition( AspectDependencyAttribute att, ModuleDeclaration declaringModule )
    {
        CompilerUsage.UsedFeatures.Set.AddIfAbsent( "AspectTypeDependency" );
        return new AspectTypeDependencyCondition( declaringModule.FindType( ((AspectTypeDependencyAttribute) att).AspectType ) );
    }
}
