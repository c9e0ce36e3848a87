using PostSharp.Extensibility;
using PostSharp.Patterns.Model;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Base of the attributes that give the access a method needs to the object (<see cref="ReaderAttribute"/>,
    /// <see cref="WriterAttribute"/>…); the threading aspect acquires this access when the method is entered.
    /// </summary>
    [MulticastAttributeUsage( MulticastTargets.Method, TargetMemberAttributes = MulticastAttributes.Instance, AllowMultiple = false )]
    public abstract class AccessLevelAttribute : MulticastAttribute
    {
        internal AccessLevelAttribute()
        {
        }

        internal abstract ObjectAccessLevel AccessLevel { get; }
    }

    /// <summary>
    /// An object of the immutable threading model.
    /// </summary>
    public interface IImmutable : IThreadAware
    {
    }
}
