/*
 * Matches one specific dependency object. Match compares right to the stored object by reference
 * and ignores left; both textual forms use the stored object's display name.
 */
#region Using Directives

using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Extensibility;

#endregion		

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    internal sealed class ExplicitAspectDependencyCondition : AspectDependencyCondition
    {
        private readonly IAspectDependencyObject obj;

        public ExplicitAspectDependencyCondition(IAspectDependencyObject obj)
        {
            this.obj = obj;
        }

        public override bool Match(IAspectDependencyObject left, IAspectDependencyObject right)
        {
            return right == this.obj;
        }

        public override string FormatCondition( IAspectDependencyObject right )
        {
            return string.Format("equals \"{0}\"", this.obj.GetDisplayName());
        }

        public override string ToString()
        {
            return this.FormatCondition(null);
        }
    }
}
