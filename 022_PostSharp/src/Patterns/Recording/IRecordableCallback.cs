/*
 * Notified before and after an undo or redo replay, with the replay context.
 */
namespace PostSharp.Patterns.Recording
{
    public interface IRecordableCallback
    {
        void OnReplaying( ReplayKind kind, ReplayContext context );

        void OnReplayed( ReplayKind kind, ReplayContext context );
    }
}
