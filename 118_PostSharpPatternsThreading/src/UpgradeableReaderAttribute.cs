namespace PostSharp.Patterns.Threading
{
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Model;
    using PostSharp.Reflection;

    /// <summary>
    /// Annotates a method as an upgradeable reader; allows for read-only execution, but the thread exclusive lock can be promoted to a writer lock.
    /// </summary>
#pragma warning disable SA1649 // File name must match first type name
    [MulticastAttributeUsage( MulticastTargets.Method,
        TargetMemberAttributes = MulticastAttributes.Instance,
        AllowMultiple = false )]
#pragma warning restore SA1649 // File name must match first type name
    public class UpgradeableReaderAttribute : AccessLevelAttribute
    {
        internal override ObjectAccessLevel AccessLevel
        {
            get => ObjectAccessLevel.UpgradeableReader;
        }
    }
}
