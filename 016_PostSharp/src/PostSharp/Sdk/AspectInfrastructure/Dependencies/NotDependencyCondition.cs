/*
 * Inverts another condition's result, and wraps that condition's formatted text and string form in
 * NOT ( ... ).
 */
namespace PostSharp.Sdk.AspectInfrastructure.Dependencies
{
    public sealed class NotDependencyCondition : AspectDependencyCondition
    {
        private readonly AspectDependencyCondition innerCondition;

        #region Constructors

        public NotDependencyCondition( AspectDependencyCondition condition )
        {
            this.innerCondition = condition;
        }

        #endregion
        #region Overrides of AspectDependencyCondition

        public override bool Match( IAspectDependencyObject left, IAspectDependencyObject right )
        {
            // The inner condition gets the same left/right pair, so NOT of a role condition
            // matches any right object that lacks that role.
            return !this.innerCondition.Match( left, right );
        }       

        public override string FormatCondition( IAspectDependencyObject right )
        {
            // For an inner role condition this gives NOT (provides the role 'X').
            return "NOT (" + this.innerCondition.FormatCondition( right ) + ")";
        }

        public override string ToString()
        {
            return "NOT (" + this.innerCondition + ")";
        }

        #endregion
    }

}
