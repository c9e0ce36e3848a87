/*
 * Turns an AspectRoleDependencyAttribute into a condition that matches dependency objects by the
 * role string carried on the attribute.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    internal sealed class AspectRoleDependencyAttributeParser : AspectDependencyAttributeParser
    {
        public override Type GetAttributeType()
        {
            return typeof(AspectRoleDependencyAttribute);
        }

        protected override AspectDependencyCondition ParseCondition( AspectDependencyAttribute attribute, ModuleDeclaration module )
        {
            // The cast relies on the attribute being of the type returned by GetAttributeType.
            return new AspectRoleDependencyCondition(((AspectRoleDependencyAttribute)attribute).Role);
        }
    }
}
