/*
 * Declares an empty marker attribute for classes; it carries no members, so its whole effect comes
 * from the attribute list on it.
 */
namespace PostSharp.Aspects.Internals
{
    using PostSharp.Constraints;
    using PostSharp.Extensibility;
    using System;

    /// <summary>
    /// Multicast inheritance is Strict and AllowMultiple is false, so each class carries at most
    /// one instance of this marker.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false), Internal, RequirePostSharp(null, "AspectInfrastructure.TypeInitialization"), MulticastAttributeUsage(MulticastTargets.Class, Inheritance=MulticastInheritance.Strict, AllowMultiple=false)]
    public class HasOnInstanceInitializedAttribute : MulticastAttribute
    {
    }
}
