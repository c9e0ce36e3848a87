/*
 * Enumerates one thread's activities, with the children of the thread's root activity as roots,
 * and hides Thread-kind activities so their children take their place in the rows.
 */
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Enumerators
{
    public sealed class ThreadActivityVirtualEnumerator : ActivityVirtualEnumerator
    {
        private readonly ActivityModel rootActivity;

        public ThreadActivityVirtualEnumerator(IActivityVirtualExpandState expandState, ThreadModel thread )
            : base( expandState )
        {
            this.rootActivity = thread.RootActivity;
            // Puts Current on the null activity and the position before the first row.
            this.Reset();
        }

        public override int RootsCount => this.rootActivity.ChildCount;

        protected override bool IsHidden( ActivityModel activity )
        {
            return activity.ActivityKind == ActivityKind.Thread;
        }

        protected override bool MoveToFirst()
        {
            this.Current = this.rootActivity.FirstChild;
            return true;
        }
    }
}
