/*
 * Describes one constraint between aspect transformations: an action, a position relative to the
 * other party, a condition that decides which other party it concerns, and a flag that marks it as
 * a warning. The two internal formatters turn a broken constraint into a message. Each picks a
 * phrase from the position and then appends whatever the condition's FormatCondition returns. That
 * text must therefore read as the end of a sentence after "because the second" or after "a
 * transformation that".
 */
using System;
using System.Globalization;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectInfrastructure
{
    public class AspectDependency
    {
        /// <summary>
        /// Shorthand for the full constructor with position Same and IsWarning false.
        /// </summary>
        public AspectDependency( AspectDependencyAction action, AspectDependencyCondition condition )
            : this( action, AspectDependencyPosition.Same, condition, false )
        {
        }

        /// <summary>
        /// Same as the full constructor, with IsWarning false.
        /// </summary>
        public AspectDependency( AspectDependencyAction action,
                                 AspectDependencyPosition position,
                                 AspectDependencyCondition condition )
            : this( action, position, condition, false )
        {
        }

        public AspectDependency( AspectDependencyAction action,
                                 AspectDependencyPosition position,
                                 AspectDependencyCondition condition, bool isWarning )
        {
            this.Action = action;
            this.Position = position;
            this.IsWarning = isWarning;
            this.Condition = condition;
        }

        /// <summary>
        /// Leaves Action and Position at their enum defaults and installs the shared NullCondition,
        /// so Condition is not null for instances built this way.
        /// </summary>
        internal AspectDependency()
        {
            this.Condition = NullCondition.Instance;
        }

        /// <summary>
        /// Condition whose Match returns false for every pair. A dependency built with it matches
        /// nothing, and asking it for message text throws NotSupportedException.
        /// </summary>
        private class NullCondition : AspectDependencyCondition
        {
            public static readonly NullCondition Instance = new NullCondition();

            private NullCondition()
            {
            }


            public override bool Match( IAspectDependencyObject left, IAspectDependencyObject right )
            {
                return false;
            }

            public override string FormatCondition( IAspectDependencyObject right )
            {
                throw new NotSupportedException();
            }
        }


        public bool IsWarning { get; private set; }

        public AspectDependencyAction Action { get; private set; }

        public AspectDependencyPosition Position { get; private set; }

        public AspectDependencyCondition Condition { get; private set; }

        /// <summary>
        /// Position picks the sentence and Condition supplies the reason, worded about the
        /// right-hand object. Example: Position After with display names A and B gives "'A' cannot
        /// be followed by 'B' because the second " followed by the condition clause. Any position
        /// other than Same, After or Before throws.
        /// </summary>
        internal string FormatConflictMessage( IAspectDependencyObject left,
                                               IAspectDependencyObject right )
        {
            string format;

            switch ( this.Position )
            {
                case AspectDependencyPosition.Same:
                    format = "'{0}' cannot be used together with '{1}'";
                    break;

                case AspectDependencyPosition.After:
                    format = "'{0}' cannot be followed by '{1}'";
                    break;

                case AspectDependencyPosition.Before:
                    format = "'{0}' cannot be preceded by '{1}'";
                    break;

                default:
                    throw ExceptionHelper.CreateInvalidEnumerationValueException( this.Position, "this.Position" );
            }

            // Invariant culture keeps the message text the same whatever the current culture is.
            return string.Format( CultureInfo.InvariantCulture, format, left.GetDisplayName(),
                                  right.GetDisplayName() ) + " because the second " +
                   this.Condition.FormatCondition( right );
        }

        /// <summary>
        /// Used when a required partner is absent, so only the requiring transformation is named.
        /// The condition is formatted against that same object to finish "a transformation that
        /// ...", and unknown positions throw as in FormatConflictMessage.
        /// </summary>
        internal string FormatRequireMessage( IAspectDependencyObject transformation )
        {
            string format;

            switch ( this.Position )
            {
                case AspectDependencyPosition.Same:
                    format = "'{0}' must be used together with a transformation that";
                    break;

                case AspectDependencyPosition.After:
                    format = "'{0}' must be followed by a transformation that";
                    break;

                case AspectDependencyPosition.Before:
                    format = "'{0}' must be preceded by a transformation that";
                    break;

                default:
                    throw ExceptionHelper.CreateInvalidEnumerationValueException( this.Position, "this.Position" );
            }

            return string.Format( CultureInfo.InvariantCulture, format, transformation.GetDisplayName() ) +
                   " " + this.Condition.FormatCondition( transformation );
        }

        /// <summary>
        /// Doubled braces in the format string produce literal braces around the condition's own
        /// ToString text.
        /// </summary>
        public override string ToString()
        {
            return string.Format( CultureInfo.InvariantCulture,
                                  "Action={0}, Position={1}, Condition={{{2}}}",
                                  this.Action, this.Position, this.Condition );
        }
    }
}
