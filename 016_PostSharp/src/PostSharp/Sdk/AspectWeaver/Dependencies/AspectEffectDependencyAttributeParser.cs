/*
 * Turns an AspectEffectDependencyAttribute into a dependency condition that matches on the
 * attribute's Effect.
 */
using System;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    internal sealed class AspectEffectDependencyAttributeParser : AspectDependencyAttributeParser
    {
        public override Type GetAttributeType()
        {
            // The attribute type this parser handles.
            return typeof(AspectEffectDependencyAttribute);
        }

        protected override AspectDependencyCondition ParseCondition(AspectDependencyAttribute attribute,
                                                                    ModuleDeclaration module)
        {
            // The cast relies on the attribute being of the type GetAttributeType returns; only
            // its Effect is carried into the condition.
            return new AspectEffectDependencyCondition( ( (AspectEffectDependencyAttribute) attribute ).Effect );
        }
    }

}
