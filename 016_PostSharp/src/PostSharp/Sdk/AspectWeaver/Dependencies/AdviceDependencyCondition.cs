/*
 * Dependency condition that matches when the right object comes from the same aspect weaver
 * instance as the left object and declares, through a ProvidedByAdviceDependency, the advice name
 * held here.
 */
#region Using Directives

using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Extensibility;

#endregion

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    internal class AdviceDependencyCondition : AspectDependencyCondition
    {
        private readonly string handlerName;
        public AdviceDependencyCondition( string handlerName )
        {
            this.handlerName = handlerName;
        }

        /// <summary>
        /// Returns at the first ProvidedByAdviceDependency found in right.Dependencies, so later
        /// ones are never compared; with no dependencies the result is false. Example: the list
        /// holds another kind of dependency, then "OnEntry"; the handler is "OnEntry", so the
        /// result is true.
        /// </summary>
        public override bool Match(IAspectDependencyObject left, IAspectDependencyObject right)
        {
            foreach ( AspectDependency rightDependency in right.Dependencies )
            {
                IAspectInstanceAwareDependencyObject leftObject = left as IAspectInstanceAwareDependencyObject;
                if ( leftObject == null )
                    return false;

                IAspectInstanceAwareDependencyObject rightObject = right as IAspectInstanceAwareDependencyObject;
                if ( rightObject == null )
                    return false;


                // Weaver instances are compared by reference, so advice of a different aspect
                // instance never matches, even of the same aspect type.
                if ( leftObject.AspectWeaverInstance != rightObject.AspectWeaverInstance )
                    return false;

                ProvidedByAdviceDependency rightDependency2 = rightDependency as ProvidedByAdviceDependency;
                if ( rightDependency2 != null )
                    return rightDependency2.AdviceName == this.handlerName;

            }

            return false;
        }

        public override string FormatCondition(IAspectDependencyObject right)
        {
            return "is handler \"" + this.handlerName + "\"";
        }

        public override string ToString()
        {
            return string.Format( "Handler={0}", this.handlerName );
        }
    }
}
