/*
 * Adapts a LocalVariableSymbol to ILocalStorage by emitting ldloc, ldloca and stloc against it.
 * Its static helpers convert between storage objects and symbols, mapping null to null in both
 * directions. Any storage that is not a LocalVariableStorage is refused with
 * NotSupportedException.
 */
using System;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

internal class LocalVariableStorage : ILocalStorage
{
    public LocalVariableSymbol LocalVariable { get; private set; }

    public LocalVariableStorage( LocalVariableSymbol localVariable )
    {
        this.LocalVariable = localVariable;
    }

    public void EmitLoad( InstructionWriter writer )
    {
        writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.LocalVariable );
    }

    public void EmitLoadAddress( InstructionWriter writer )
    {
        writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, this.LocalVariable );
    }

    /// <summary>
    /// The callback runs first and must leave one value on the evaluation stack for stloc to pop
    /// into the local.
    /// </summary>
    public void EmitStore( InstructionWriter writer, Action<InstructionWriter> loadValue )
    {
        loadValue( writer );
        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.LocalVariable );
    }

    /// <summary>
    /// Null storage yields a null symbol, and any other ILocalStorage implementation throws
    /// NotSupportedException.
    /// </summary>
    public static LocalVariableSymbol GetLocalVariable( ILocalStorage storage )
    {
        if ( storage == null )
        {
            return null;
        }
        else
        {
            LocalVariableStorage model = storage as LocalVariableStorage;
            if ( model == null )
            {
                throw new NotSupportedException();
            }

            return model.LocalVariable;
        }
    }

    public static ILocalStorage CreateStorage( LocalVariableSymbol variable )
    {
        if ( variable == null )
        {
            return null;
        }
        else
        {
            return new LocalVariableStorage( variable );
        }
    }

    /// <summary>
    /// Adapts a callback expecting a symbol into one expecting storage; the unwrapping happens at
    /// each call, so an unsupported storage only throws when the action is invoked.
    /// </summary>
    public static Action<InstructionWriter, ILocalStorage> CreateStoreAction( Action<InstructionWriter, LocalVariableSymbol> loadValue )
    {
        return ( w, s ) => loadValue( w, GetLocalVariable( s ) );
    }

    #region ILocalStorage Members

    public ITypeSignature Type
    {
        get
        {
            // The type is read from the symbol's underlying local variable definition.
            return this.LocalVariable.LocalVariable.Type;
        }
    }

    #endregion
}
