using System;

namespace PostSharp.Aspects.Serialization
{
    /// <summary>
    /// Represents aspect instances that can be serialized into a <see cref="StateBag{TSerializable}"/>.
    /// Serialization is important when aspects are part of an assembly that can be serialized as well,
    /// because configuration of the aspect must be preserved.
    /// </summary>
    [Obsolete]
    public interface IStateBagSerializable
    {
        /// <summary>
        /// Serializes the aspect in a <see cref="StateBag{TSerializable}"/>.
        /// </summary>
        /// <param name="stateBag">The <see cref="StateBag{TSerializable}"/> into which to serialize the aspect.</param>
        void Serialize( StateBag stateBag );

        /// <summary>
        /// Deserializes the aspect.
        /// </summary>
        /// <param name="stateBag">The <see cref="StateBag{TSerializable}"/> from which to deserialize the aspect.</param>
        void Deserialize( StateBag stateBag );
    }
}
