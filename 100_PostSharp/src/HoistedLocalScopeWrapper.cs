/*
 * Exposes an ei value as an IDebugStateMachineHoistedLocalScope, reading StartOffset from its cbj
 * member and EndOffset from its cbk member on each access.
 */
using PostSharp.Sdk.Binary.Debug;

class HoistedLocalScopeWrapper : IDebugStateMachineHoistedLocalScope
{
    private ei scope;

    public int StartOffset
    {
        get { return this.scope.cbj; }
    }

    public int EndOffset
    {
        get { return this.scope.cbk; }
    }

    public HoistedLocalScopeWrapper( ei wrapped )
    {
        this.scope = wrapped;
    }
}
