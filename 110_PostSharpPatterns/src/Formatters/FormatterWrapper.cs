/*
 * Adapts a formatter written for a base type to a derived type, handing each value to the wrapped
 * formatter unchanged.
 */
using System.Text;

namespace PostSharp.Patterns.Formatters;

internal sealed class FormatterWrapper<TDerived, TBase> : Formatter<TDerived>
   where TDerived : TBase
{
    private readonly Formatter<TBase> wrapped;

    public FormatterWrapper( Formatter<TBase> wrapped )
    {
        this.wrapped = wrapped;
    }

    public override void Write( StringBuilder stringBuilder, TDerived value ) => this.wrapped.Write( stringBuilder, value );
}
