/*
 * Matches a dependency rule against an object by the name of the advice that provides it. Match
 * looks through the right-hand object's dependencies for a ProvidedByAdviceDependency, but only
 * when both objects are aspect instances with equal AspectSequenceNumber, and compares that
 * dependency's AdviceName with the stored name. FormatCondition and ToString put the same name
 * into messages.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Dependencies;

/// <summary>
/// An <see cref="AspectDependencyCondition"/> that matches an <see cref="ProvidedByAdviceDependency"/> 
/// a transformation having a specific friendly name.
/// </summary>
internal class AdviceHandlerNameCondition : AspectDependencyCondition
{
    private readonly string handlerName;

    /// <summary>
    /// Initializes a new <see cref="AdviceHandlerNameCondition"/>.
    /// </summary>
    /// <param name="handlerName">Name of the handler.</param>
    public AdviceHandlerNameCondition( string handlerName )
    {
        this.handlerName = handlerName;

    }
    /// <summary>
    /// Example: with handlerName "OnEntry", both sides aspect instances with sequence number 3, and
    /// right's dependencies holding some other dependency and then
    /// ProvidedByAdviceDependency("OnEntry"), the result is true; with sequence numbers 3 and 4 it
    /// is false. A null Dependencies list also gives false.
    /// </summary>
    public override bool Match( IAspectDependencyObject left, IAspectDependencyObject right )
    {
        if ( right.Dependencies != null )
        {
            foreach ( AspectDependency dependency in right.Dependencies )
            {
                AspectInstance leftAspectInstance = left as AspectInstance,
                               rightAspectInstance = right as AspectInstance;


                // This test does not depend on the current dependency, so if it fails once it
                // fails on every pass and the loop ends with false.
                if ( leftAspectInstance == null || rightAspectInstance == null ||
                     leftAspectInstance.AspectSequenceNumber != rightAspectInstance.AspectSequenceNumber )
                {
                    continue;
                }

                ProvidedByAdviceDependency actionDependency = dependency as ProvidedByAdviceDependency;

                if ( actionDependency != null )
                {
                    // Only the first ProvidedByAdviceDependency found decides the result, using
                    // the case-sensitive ordinal string comparison; later entries are not
                    // examined.
                    return actionDependency.AdviceName == this.handlerName;
                }

            }
        }

        return false;
    }

    public override string FormatCondition( IAspectDependencyObject right )
    {
        return "is handler \"" + this.handlerName + "\"";
    }

    public override string ToString()
    {
        return string.Format( "Handler={0}", this.handlerName );
    }
}
