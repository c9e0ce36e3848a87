using System;

namespace PostSharp.Serialization
{
    /// <summary>
    /// Creates instances of the types of an assembly whose constructors the serializers cannot call themselves; the
    /// weaver generates one per assembly and names it with <see cref="ActivatorTypeAttribute"/>.
    /// </summary>
    public interface IActivator
    {
        object CreateInstance( Type objectType, ActivatorSecurityToken securityToken );
    }

    /// <summary>
    /// Proof, passed to <see cref="IActivator.CreateInstance"/>, that the call comes from the runtime library.
    /// </summary>
    public sealed class ActivatorSecurityToken
    {
        internal ActivatorSecurityToken()
        {
        }
    }

    /// <summary>
    /// Names the <see cref="IActivator"/> of the assembly.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly, AllowMultiple = false )]
    public sealed class ActivatorTypeAttribute : Attribute
    {
        public ActivatorTypeAttribute( Type activatorType )
        {
            this.ActivatorType = activatorType;
        }

        public Type ActivatorType { get; }
    }
}
