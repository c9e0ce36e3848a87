/*
 * Base for rules that decide whether a dependency applies to a left and right object, and that
 * describe the rule as the closing clause of a message.
 */
using System.Diagnostics.CodeAnalysis;
namespace PostSharp.Sdk.AspectInfrastructure
{
    public abstract class AspectDependencyCondition
    {
        public abstract bool Match( IAspectDependencyObject left, IAspectDependencyObject right );

        public abstract string FormatCondition( IAspectDependencyObject right );

        protected AspectDependencyCondition()
        {
        }
    }
}
