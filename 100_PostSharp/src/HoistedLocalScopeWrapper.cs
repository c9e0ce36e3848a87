/*
 * Exposes a StateMachineHoistedLocalScope as an IDebugStateMachineHoistedLocalScope, forwarding
 * its start and end offsets, which are read from the wrapped value on each access.
 */
using PostSharp.Sdk.Binary.Debug;

class HoistedLocalScopeWrapper : IDebugStateMachineHoistedLocalScope
{
    private StateMachineHoistedLocalScope scope;

    public int StartOffset
    {
        get { return this.scope.StartOffset; }
    }

    public int EndOffset
    {
        get { return this.scope.EndOffset; }
    }

    public HoistedLocalScopeWrapper( StateMachineHoistedLocalScope wrapped )
    {
        this.scope = wrapped;
    }
}
