using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// The check that the event-interception aspect weaver and advice weaver make on their target event.
    /// </summary>
    internal static class EventValidation
    {
        /// <summary>
        /// Checks that <paramref name="targetEvent"/> can be intercepted: an instance event of an interface cannot
        /// (error LA0195).
        /// </summary>
        /// <param name="targetEvent">The event.</param>
        /// <param name="aspectName">The name of the aspect or advice, for the message.</param>
        /// <returns><c>true</c> when the event can be intercepted, else <c>false</c> (the error is written).</returns>
        public static bool ValidateEventInterceptionAspect( EventDeclaration targetEvent, string aspectName )
        {
            if ( targetEvent != null && targetEvent.DeclaringType != null && targetEvent.DeclaringType.IsInterface && !targetEvent.IsStatic )
            {
                AspectWeaverMessageSource.Instance.Write( targetEvent, SeverityType.Error, "LA0195", aspectName, targetEvent );
                return false;
            }

            return true;
        }
    }
}
