/*
 * Builds an Order dependency with position After, paired with a condition that matches any aspect
 * object whose priority is lower than the given one.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectWeaver.Dependencies;

internal sealed class OrderAspectDependency : AspectDependency
{
    public OrderAspectDependency( int priority )
        : base( PostSharp.Aspects.Dependencies.AspectDependencyAction.Order, PostSharp.Aspects.Dependencies.AspectDependencyPosition.After,
        new PriorityDependencyCondition( priority ) )
    {
    }

    sealed class PriorityDependencyCondition : AspectDependencyCondition
    {
        private readonly int priority;

        public PriorityDependencyCondition( int priority )
        {
            this.priority = priority;
        }


        public override bool Match( IAspectDependencyObject left, IAspectDependencyObject right )
        {
            // Objects that do not expose a priority never match, so this dependency does not order
            // them.
            IPriorityAwareDependencyObject priorityAwareDependencyObject = right as IPriorityAwareDependencyObject;
            if( priorityAwareDependencyObject == null )
                return false;

            // The comparison is strict: with priority 5, an object of priority 4 matches but an
            // object of priority 5 does not.
            return priorityAwareDependencyObject.Priority < this.priority;
        }

        public override string FormatCondition( IAspectDependencyObject right )
        {

            return string.Format( "has lower priority than {0}", this.priority );
        }



        public override string ToString()
        {
            return string.Format( "Priority<={0}", this.priority );
        }
    }


}
