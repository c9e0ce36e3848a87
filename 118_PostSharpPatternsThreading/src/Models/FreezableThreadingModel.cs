namespace PostSharp.Patterns.Threading.Models
{
    /// <summary>
    /// An <see cref="ThreadingModel"/> that acts like the <see cref="ImmutableThreadingModel"/> after the object is frozen
    /// through the <see cref="Freezable"/> pattern.
    /// </summary>
    public sealed class FreezableThreadingModel : ReadOnlyThreadingModel
    {
        /// <summary>
        /// A singleton instance of the <see cref="FreezableThreadingModel"/>.
        /// </summary>
        internal static readonly FreezableThreadingModel Instance = new FreezableThreadingModel();

        private FreezableThreadingModel()
        {
        }

        internal override ThreadingModelIdentifier Identifier => ThreadingModelIdentifier.Freezable;
    }
}
