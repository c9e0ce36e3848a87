/*
 * Turns an AspectTypeDependencyAttribute into a condition that matches aspects of a given type,
 * resolving that type in the module being processed.
 */
using System;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.User.Metrics;

class AspectTypeDependencyParser : PostSharp.Sdk.AspectWeaver.AspectDependencyAttributeParser
{
    #region Methods

    public sealed override Type GetAttributeType()
    {
        return typeof (PostSharp.Aspects.Dependencies.AspectTypeDependencyAttribute);
    }

     /// <summary>
     /// Neither this method nor the class is sealed, so a derived parser can override how the
     /// condition is built.
     /// </summary>
     protected override AspectDependencyCondition ParseCondition( PostSharp.Aspects.Dependencies.AspectDependencyAttribute attributeInstance, ModuleDeclaration module )
    {
        UsedFeatures.Set.AddIfAbsent("AspectTypeDependency");

        // The attribute's type is resolved through module.FindType, and whatever that returns
        // becomes the condition's type signature.
        return new AspectTypeDependencyCondition(
            module.FindType( ((PostSharp.Aspects.Dependencies.AspectTypeDependencyAttribute)attributeInstance).AspectType) );
    }


     #endregion


}
