/*
 * Adds an integer priority to an aspect dependency object.
 */
using PostSharp.Sdk.AspectInfrastructure;

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    public interface IPriorityAwareDependencyObject : IAspectDependencyObject
    {
        int Priority { get; }
    }
}
