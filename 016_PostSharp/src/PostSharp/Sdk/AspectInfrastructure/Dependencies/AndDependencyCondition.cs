/*
 * Combines several dependency conditions into one that matches only when every part matches. For
 * messages, it renders the parts in parentheses joined by AND.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using System.Text;

namespace PostSharp.Sdk.AspectInfrastructure.Dependencies
{
    /// <summary>
    /// Dependency condition representing the logical AND of other dependency conditions.
    /// </summary>
    public sealed class AndDependencyCondition : AspectDependencyCondition
    {
        private readonly AspectDependencyCondition[] conditions;

        /// <summary>
        /// Initializes a new <see cref="AndDependencyCondition"/>.
        /// </summary>
        /// <param name="conditions">Conditions whose AND is this condition.</param>
        public AndDependencyCondition(params AspectDependencyCondition[] conditions)
        {
            // An empty array is rejected as well, with the same ArgumentNullException as null, so
            // the condition always has at least one part.
            if (conditions == null || conditions.Length == 0)
            {
                throw new ArgumentNullException("conditions");
            }

            // The array is kept without copying, so if the caller passes an array it later
            // changes, this condition changes with it.
            this.conditions = conditions;
        }

        /// <inheritdoc />
        public override bool Match(IAspectDependencyObject left, IAspectDependencyObject right)
        {
            // The loop stops at the first part that fails, so later parts are not evaluated; the
            // array order decides which Match calls run.
            foreach (AspectDependencyCondition condition in this.conditions)
            {
                if (!condition.Match(left, right)) return false;
            }

            return true;
        }

        /// <inheritdoc />
        public override string FormatCondition(IAspectDependencyObject right)
        {
            StringBuilder stringBuilder = new StringBuilder();
            // For parts A and B this produces "(A) AND (B)"; each part's text is inserted as it
            // is, without escaping.
            for (int i = 0; i < this.conditions.Length; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(" AND ");
                }

                stringBuilder.Append('(');
                stringBuilder.Append(this.conditions[i].FormatCondition(right));
                stringBuilder.Append(')');
            }

            return stringBuilder.ToString();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // Uses the same layout as FormatCondition but takes each part's ToString text instead.
            for (int i = 0; i < this.conditions.Length; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(" AND ");
                }

                stringBuilder.Append('(');
                stringBuilder.Append(this.conditions[i].ToString());
                stringBuilder.Append(')');
            }

            return stringBuilder.ToString();
        }
    }
}
