using PostSharp.Aspects;

namespace PostSharp.HQ.Wizard
{
    // 105's copy has the constructors the weaver rewrote (their depth argument, the hook of the [Immutable] aspect).
    // This gives the constructors that the wizard and its sequence call, and the hook, which has nothing to do unwoven.
    public sealed partial class WizardBookmark
    {
        public WizardBookmark()
            : this( ConstructorDepth.Zero )
        {
        }

        public WizardBookmark( WizardBookmark parentBookmark, int index )
            : this( parentBookmark, index, ConstructorDepth.Zero )
        {
        }

        private void OnInstanceConstructed()
        {
        }
    }
}
