/*
 * Enumerates the rows under one root logical activity fixed by the constructor; MoveToFirst starts
 * at its physical form and reports false when that is null.
 */
using PostSharp.Frigate.FileFormat.Model;

namespace PostSharp.Frigate.Enumerators
{
    public class LogicalActivityVirtualEnumerator : BaseLogicalActivityVirtualEnumerator
    {
        public LogicalActivityVirtualEnumerator( IActivityVirtualExpandState expandState, ActivityModel rootLogicalActivity)
            : base( expandState )
        {
            this.CurrentRootLogicalActivity = rootLogicalActivity;
        }

        public override int RootsCount => 1;

        protected override bool MoveToFirst()
        {
            this.SetCurrentPhysicalActivity( this.CurrentRootLogicalActivity );

            return !this.Current.IsNull;
        }
    }
}
