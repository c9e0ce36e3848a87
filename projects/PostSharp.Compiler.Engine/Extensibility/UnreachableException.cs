using System;

// The exception that 100's compiler adapters, tool-invocation helper and platform factory throw after a branch that
// reports a build error or that no value reaches. .NET Framework 4.8 has no System.Diagnostics.UnreachableException,
// and the callers name it without that namespace (the engine's internal types stand in the global namespace).
internal sealed class UnreachableException : Exception
{
    public UnreachableException()
        : base( "The program executed an instruction that was thought to be unreachable." )
    {
    }

    public UnreachableException( string message )
        : base( message )
    {
    }
}
