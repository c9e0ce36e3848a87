/*
 * Dependency condition that matches any right-hand object whose runtime type is T0, derives from
 * it or implements it, ignoring the left-hand object.
 */
using PostSharp.Sdk.AspectInfrastructure;

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    public sealed class DependencyObjectTypeDependencyCondition<T0> : AspectDependencyCondition
        where T0 : IAspectDependencyObject
    {
        #region AspectDependencyCondition Members

        override public bool Match( IAspectDependencyObject left, IAspectDependencyObject right )
        {
            // A null right gives false; FormatCondition and ToString print only the short type
            // name of T0, without its namespace.
            return typeof(T0).IsInstanceOfType( right );
        }

        override public string FormatCondition( IAspectDependencyObject right )
        {
            return string.Format( "has a transformation derived from {0}",
                                  typeof(T0).Name
                );
        }

        public override string ToString()
        {
            return string.Format( "Transformation is {0}", typeof(T0).Name );
        }

        #endregion
    }
}
