/*
 * Matches a pair when the right-hand object reports the configured effect through HasEffect; the
 * left object is ignored.
 */
namespace PostSharp.Sdk.AspectInfrastructure.Dependencies
{
    public sealed class AspectEffectDependencyCondition : AspectDependencyCondition
    {
        private readonly string effect;

        #region Constructors

        public AspectEffectDependencyCondition( string effect )
        {
            this.effect = effect;
        }

        
        #endregion

        #region Overrides of AspectDependencyCondition

        public override bool Match( IAspectDependencyObject left, IAspectDependencyObject right )
        {
      // Only the right object is consulted, so for a given right object the result is the same
      // whatever left object it is paired with.
      return right.HasEffect( this.effect );
        }


        public override string FormatCondition( IAspectDependencyObject right )
        {
      return string.Format("provides the effect '{0}'", this.effect);
        }

        public override string ToString()
        {
            return "Effect=" + this.effect;
        }

        #endregion
    }

}
