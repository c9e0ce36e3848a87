using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.Extensibility;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// Describes a dependency between a custom attribute and other aspects.
    /// </summary>
    /// <seealso cref="AspectDependencyAction"/>
    public class AspectDependency
    {
        #region Fields

        private bool isWarning;
        private AspectDependencyAction action;
        private AspectDependencyPosition position;
        private AspectDependencyCondition condition;

        #endregion

        #region Overloaded constructors

        /// <summary>
        /// Initializes a new <see cref="AspectDependency"/>.
        /// </summary>
        /// <param name="action">Action to be performed when the condition is found true.</param>
        /// <param name="condition">Condition to be checked.</param>
        public AspectDependency( AspectDependencyAction action, AspectDependencyCondition condition )
          : this( action, AspectDependencyPosition.Any, condition, false )
        {
        }

        /// <summary>
        /// Initializes a new <see cref="AspectDependency"/>.
        /// </summary>
        /// <param name="action">Action to be performed when the condition is found true.</param>
        /// <param name="position">Expected position of the transformation inside the sequence.</param>
        /// <param name="condition">Condition to be checked.</param>
        public AspectDependency( AspectDependencyAction action, AspectDependencyPosition position, AspectDependencyCondition condition )
          : this( action, position, condition, false )
        {
        }

        /// <summary>
        /// Initializes a new <see cref="AspectDependency"/>.
        /// </summary>
        /// <param name="action">Action to be performed when the condition is found true.</param>
        /// <param name="position">Expected position of the transformation inside the sequence.</param>
        /// <param name="condition">Condition to be checked.</param>
        /// <param name="isWarning">Value indicating whether the condition failure is a build warning (<b>true</b>) or an error (<b>false</b>).</param>
        public AspectDependency( AspectDependencyAction action, AspectDependencyPosition position, AspectDependencyCondition condition, bool isWarning )
        {
            this.Action = action;
            this.Position = position;
            this.IsWarning = isWarning;
            this.Condition = condition;
        }
        #endregion

        #region Properties

        internal AspectDependency()
        {
            this.Condition = NeverCondition.Never;
        }

        /// <summary>
        /// Gets a value indicating whether the failure of the condition causes a build warning (<b>true</b>) or
        /// a build error (<b>false</b>).
        /// </summary>
        public bool IsWarning
        {
            get { return this.isWarning; }
            private set { this.isWarning = value; }
        }

        /// <summary>
        /// Action to be performed when the condition is found true.
        /// </summary>
        public AspectDependencyAction Action
        {
            get { return this.action; }
            private set { this.action = value; }
        }

        /// <summary>
        /// Expected position of the transformation inside the sequence.
        /// </summary>
        public AspectDependencyPosition Position
        {
            get { return this.position; }
            private set { this.position = value; }
        }

        /// <summary>
        /// Gets the condition to be checked.
        /// </summary>
        public AspectDependencyCondition Condition
        {
            get { return this.condition; }
            private set { this.condition = value; }
        }
        #endregion

        #region Methods

        internal string BuildPairMessage( IAspectDependencyObject left, IAspectDependencyObject right )
        {
            string message;
            switch ( this.Position )
            {
                case AspectDependencyPosition.Any:
                    message = "'{0}' cannot be used together with '{1}'";
                    break;

                case AspectDependencyPosition.After:
                    message = "'{0}' cannot be followed by '{1}'";
                    break;

                case AspectDependencyPosition.Before:
                    message = "'{0}' cannot be preceded by '{1}'";
                    break;

                default:
                    throw ExceptionHelper.CreateInvalidEnumerationValueException( this.Position, "this.Position" );
            }


            return string.Format( message, left.GetDisplayName(), right.GetDisplayName() ) + " because the second " + this.Condition.FormatCondition( right );
        }

        internal string BuildSingleMessage( IAspectDependencyObject expectedTask )
        {
            string message;
            switch ( this.Position )
            {
                case AspectDependencyPosition.Any:
                    message = "'{0}' must be used together with a transformation that";
                    break;

                case AspectDependencyPosition.After:
                    message = "'{0}' must be followed by a transformation that";
                    break;

                case AspectDependencyPosition.Before:
                    message = "'{0}' must be preceded by a transformation that";
                    break;

                default:
                    throw ExceptionHelper.CreateInvalidEnumerationValueException( this.Position, "this.Position" );
            }

            return string.Format( message, expectedTask.GetDisplayName() ) + " " + this.Condition.FormatCondition( expectedTask );
        }

        /// <summary>
        /// Returns a text representation of the current aspect dependency, for debugging purposes.
        /// </summary>
        /// <returns>A text representation of the current <see cref="AspectDependency"/> instance.</returns>
        public override string ToString()
        {
            return String.Format( "Action={0}, Position={1}, Condition={{{2}}}", this.Action, this.Position, this.Condition );
        }
        #endregion

        private class NeverCondition : AspectDependencyCondition
        {
            public static readonly NeverCondition Never = new NeverCondition();

            private NeverCondition()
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
    }
}
