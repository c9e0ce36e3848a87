namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// A condition to be met by an <see cref="IAspectDependencyObject"/> and associated
    /// to an <see cref="AspectDependency"/> object.
    /// </summary>
    public abstract class AspectDependencyCondition
    {
        /// <summary>
        /// When implemented in a derived class, checks whether the condition was met.
        /// </summary>
        /// <param name="left">The left operand of the dependency, i.e. the object holding the dependency.</param>
        /// <param name="right">The right operand of the dependency.</param>
        /// <returns><b>true</b> if the condition was met, otherwise <b>false</b>.</returns>
        public abstract bool Match( IAspectDependencyObject left, IAspectDependencyObject right );

        /// <summary>
        /// When implemented in a derived class, produces the last part of the error or warning message
        /// explaining why the <see cref="Match"/> method has returned <b>false</b>.
        /// </summary>
        /// <param name="right">The right operand of the dependency, i.e. the object not matching the condition.</param>
        /// <returns>The last part of the error message.</returns>
        public abstract string FormatCondition( IAspectDependencyObject right );
    }
}
