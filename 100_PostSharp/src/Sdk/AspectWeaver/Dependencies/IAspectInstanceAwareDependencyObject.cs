/*
 * Combines the priority-aware and aspect dependency roles with access to the owning aspect weaver
 * instance.
 */
using PostSharp.Sdk.AspectInfrastructure;

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    internal interface IAspectInstanceAwareDependencyObject : IPriorityAwareDependencyObject, IAspectDependencyObject
    {
        AspectWeaverInstance AspectWeaverInstance { get; }
    }
}
