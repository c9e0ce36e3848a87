namespace PostSharp.Patterns.Threading
{
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Model;
    using PostSharp.Reflection;

    /// <summary>
    /// Annotates a method as a writer of the thread exclusive lock that protects the current object.
    /// </summary>
#pragma warning disable SA1649 // File name must match first type name
    [MulticastAttributeUsage( MulticastTargets.Method,
        TargetMemberAttributes = MulticastAttributes.Instance,
        AllowMultiple = false )]
#pragma warning restore SA1649 // File name must match first type name
    public class WriterAttribute : AccessLevelAttribute
    {
        internal override ObjectAccessLevel AccessLevel
        {
            get => ObjectAccessLevel.Writer;
        }
    }
}
