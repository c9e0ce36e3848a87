using PostSharp.Sdk.AspectInfrastructure;

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    /// <summary>
    /// Matches the dependency objects (transformations, markers, initialization clients) of the same aspect instance as
    /// the object that declares the dependency (written from 100's callers; 016's copy asks the older marker interface).
    /// </summary>
    public sealed class SameAspectInstanceDependencyCondition : AspectDependencyCondition
    {
        public override bool Match( IAspectDependencyObject left, IAspectDependencyObject right )
        {
            return left is IAspectInstanceAwareDependencyObject leftObject &&
                   right is IAspectInstanceAwareDependencyObject rightObject &&
                   ReferenceEquals( leftObject.AspectWeaverInstance, rightObject.AspectWeaverInstance );
        }

        public override string FormatCondition( IAspectDependencyObject right )
        {
            return string.Format( "is from same aspect than '{0}'", right.GetDisplayName() );
        }

        public override string ToString()
        {
            return "Same Aspect Instance";
        }
    }
}
