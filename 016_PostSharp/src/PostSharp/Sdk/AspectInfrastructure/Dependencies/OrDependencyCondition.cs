/*
 * Combines several conditions so that a pair matches when at least one of them does, and renders
 * each inner condition in parentheses joined by OR.
 */
using System;
using System.Text;

namespace PostSharp.Sdk.AspectInfrastructure.Dependencies
{
    public sealed class OrDependencyCondition : AspectDependencyCondition
    {
        private readonly AspectDependencyCondition[] innerCondition;

        #region Constructors

        public OrDependencyCondition( params AspectDependencyCondition[] conditions)
        {
            // An empty array is rejected like a null one, so there is always at least one inner
            // condition to test.
            if (conditions == null || conditions.Length == 0)
                throw new ArgumentNullException("conditions");

            this.innerCondition = conditions;
        }

        #endregion

        #region Overrides of AspectDependencyCondition

        public override bool Match( IAspectDependencyObject left, IAspectDependencyObject right )
        {
            // Evaluation stops at the first matching condition, so later conditions are not called
            // once one succeeds; if none match the result is false.
            foreach (AspectDependencyCondition condition in this.innerCondition)
            {
                if (condition.Match(left, right)) 
                    return true;
            }

            return false;
        }

        public override string FormatCondition( IAspectDependencyObject right )
        {
            StringBuilder sb = new StringBuilder();

            for(int i = 0; i < this.innerCondition.Length; i++)
            {
                // The separator goes before every condition but the first, so two conditions give
                // "(A) OR (B)".
                if (i > 0) sb.Append(" OR ");
                sb.Append('(');
                sb.Append(this.innerCondition[i].FormatCondition(right));
                sb.Append(')');
            }

            return sb.ToString();

        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Same layout as FormatCondition, but built from each inner condition's ToString.
            for (int i = 0; i < this.innerCondition.Length; i++)
            {
                if (i > 0) sb.Append(" OR ");
                sb.Append('(');
                sb.Append(this.innerCondition[i].ToString());
                sb.Append(')');
            }

            return sb.ToString();
        }

        #endregion
    }

}
