namespace PostSharp.Patterns.Threading.Models
{
    /// <summary>
    /// An <see cref="ThreadingModel"/> that represents immutable objects.
    /// </summary>
    public sealed class ImmutableThreadingModel : ReadOnlyThreadingModel
    {
        /// <summary>
        /// A singleton instance of the <see cref="ImmutableThreadingModel"/>.
        /// </summary>
        internal static readonly ImmutableThreadingModel Instance = new ImmutableThreadingModel();

        private ImmutableThreadingModel()
        {
        }

        internal override ThreadingModelIdentifier Identifier => ThreadingModelIdentifier.Immutable;
    }
}
