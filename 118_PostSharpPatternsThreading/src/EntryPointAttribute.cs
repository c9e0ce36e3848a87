namespace PostSharp.Patterns.Threading
{
    using System;
    using PostSharp.Aspects;
    using PostSharp.Aspects.Advices;
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Model.Threading;
    using PostSharp.Reflection;


    /// <summary>
    /// Indicates that the method is the entry point of a method call, i.e. its invocation must be executed
    /// in the same context or thread as the current object.
    /// If the current execution context is not deemed compatible with the target object, the method is re-invoked
    /// in the proper context.
    /// </summary>
#pragma warning disable SA1649 // File name must match first type name
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method )]
    [MulticastAttributeUsage( 
        MulticastTargets.Method, 
        TargetMemberAttributes = MulticastAttributes.Private | MulticastAttributes.Protected | MulticastAttributes.Instance, 
        Inheritance = MulticastInheritance.Strict )]
#pragma warning restore SA1649 // File name must match first type name
    public sealed class EntryPointAttribute: MulticastAttribute
    {
    }
}
