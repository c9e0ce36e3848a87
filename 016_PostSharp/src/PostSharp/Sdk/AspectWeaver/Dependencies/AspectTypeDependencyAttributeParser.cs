/*
 * Turns an AspectTypeDependencyAttribute into a condition on an aspect type, resolving that type
 * in the module's code model first.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    internal class AspectTypeDependencyAttributeParser : AspectDependencyAttributeParser
    {
        public override Type GetAttributeType()
        {
            return typeof(AspectTypeDependencyAttribute);
        }

        protected override AspectDependencyCondition ParseCondition(AspectDependencyAttribute attribute, ModuleDeclaration module)
        {
           // FindType maps the attribute's AspectType into the given module, so the condition
           // compares against code-model types.
           return new AspectTypeDependencyCondition(module.FindType(((AspectTypeDependencyAttribute)attribute).AspectType));
        }
    }
}
