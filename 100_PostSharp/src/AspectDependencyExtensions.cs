/*
 * Maps an import member order to an aspect dependency position: Default becomes After, and every
 * other value becomes Before.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;

internal static class AspectDependencyExtensions
{
    public static AspectDependencyPosition ToDependencyPosition(this ImportMemberOrder importMemberOrder)
    {
        return importMemberOrder == ImportMemberOrder.Default ? AspectDependencyPosition.After : AspectDependencyPosition.Before;
    }
}
