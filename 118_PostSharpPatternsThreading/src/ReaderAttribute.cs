using PostSharp.Extensibility;
using PostSharp.Patterns.Model;

namespace PostSharp.Patterns.Threading;

/// <summary>
/// Causes the compliant threading transformation of a method. This attribute can be used 
/// to mark explicitly a method as <see cref="ObjectAccessLevel.Reader"/>. Any call to the method is guarded
/// by an acquisition of read access to the object.
/// </summary>
[MulticastAttributeUsage(MulticastTargets.Method, TargetMemberAttributes = MulticastAttributes.Instance,
    AllowMultiple = false)]
public class ReaderAttribute : AccessLevelAttribute
{
    internal override ObjectAccessLevel AccessLevel => ObjectAccessLevel.Reader;
}
