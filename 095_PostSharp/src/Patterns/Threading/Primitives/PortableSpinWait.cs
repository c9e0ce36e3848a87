/*
 * Keeps one SpinWait inside a class, so successive SpinOnce calls share its spin count and back
 * off progressively.
 */
namespace PostSharp.Patterns.Threading.Primitives
{
    using ExplicitCrossPackageInternal;
    using System.Threading;

    class PortableSpinWait
    {
        private SpinWait spinWait;

        public void SpinOnce() => this.spinWait.SpinOnce();
    }
}
