/*
 * Defines the thread-affine model as a thread-unsafe model that rules out Actor children.
 */
namespace PostSharp.Patterns.Threading.Models
{
    /// <summary>
    /// The thread-affine threading model (enforces thread affinity).
    /// </summary>
    public sealed class ThreadAffineThreadingModel : ThreadUnsafeThreadingModel
    {
        internal static readonly ThreadAffineThreadingModel Instance = new ThreadAffineThreadingModel();

        /// <summary>
        /// Passes Impossible as the Actor compatibility, where the shared ThreadUnsafe instance
        /// passes Suboptimal.
        /// </summary>
        private ThreadAffineThreadingModel() : base( ThreadingModelCompatibility.Impossible )
        {
        }

        internal override bool RequiresPrivateFields()
        {
            return false;
        }
    }
}
