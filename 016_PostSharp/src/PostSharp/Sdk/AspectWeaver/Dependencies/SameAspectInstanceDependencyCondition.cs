namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.CodeModel;

    /// <summary>
    /// A source ordering dependency condition that is true iff the right element is
    /// a marker of the same aspect weaver instance as the left element.
    /// </summary>
    public sealed class SameAspectInstanceDependencyCondition : AspectDependencyCondition
    {
        public override bool Match( IAspectDependencyObject left, IAspectDependencyObject right )
        {
            IAspectDependencyMarker leftMarker = left as IAspectDependencyMarker;
            if ( leftMarker == null )
            {
                return false;
            }

            IAspectDependencyMarker rightMarker = right as IAspectDependencyMarker;
            if ( rightMarker == null )
            {
                return false;
            }


            return ReferenceEquals( leftMarker.GetWeaverInstance(),
                                    rightMarker.GetWeaverInstance() );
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
