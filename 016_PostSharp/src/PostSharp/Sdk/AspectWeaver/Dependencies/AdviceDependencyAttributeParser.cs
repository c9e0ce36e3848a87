/*
 * Turns each AdviceDependencyAttribute into an AdviceDependencyCondition keyed by the attribute's
 * AdviceMethodName. GetAttributeType tells the base parser which attribute type to hand to
 * ParseCondition.
 */
#region Using Directives

using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Extensibility;
using System;
using PostSharp.Aspects.Dependencies;

#endregion

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    /// <summary>
    /// Creates <see cref="AdviceDependencyCondition"/> objects corresponding to 
    /// <see cref="AdviceDependencyAttribute"/> attributes.
    /// </summary>
    internal sealed class AdviceDependencyAttributeParser : AspectDependencyAttributeParser
    {
        public override Type GetAttributeType()
        {
            return typeof( AdviceDependencyAttribute );
        }

        protected override AspectDependencyCondition ParseCondition(AspectDependencyAttribute attribute, ModuleDeclaration module)
        {
            // The cast throws InvalidCastException for any other attribute type. The advice method
            // name is the only value carried into the condition.
            return new AdviceDependencyCondition( ((AdviceDependencyAttribute) attribute).AdviceMethodName );
        }
    }
}
