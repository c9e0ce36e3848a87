/*
 * Matches every left/right pair unconditionally and formats as TRUE, so a dependency using it
 * applies to any other object.
 */
namespace PostSharp.Sdk.AspectInfrastructure.Dependencies
{
    public sealed class TrueDependencyCondition : AspectDependencyCondition
    {
        public override bool Match( IAspectDependencyObject left, IAspectDependencyObject right )
        {
            return true;
        }

        public override string FormatCondition( IAspectDependencyObject right )
        {
            return "TRUE";
        }



    }
}
