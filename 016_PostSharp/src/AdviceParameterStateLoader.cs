using System;
using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectWeaver;

/// <summary>
/// Holds the state of advice parameter bindings, indexed by the kind of <see cref="AdviceParameterAttribute"/>.
/// </summary>
internal struct AdviceParameterStateLoader
{
    private readonly Dictionary<Type, Object> state;

    internal AdviceParameterStateLoader( Dictionary<Type, Object> state )
    {
        this.state = state;
    }

    /// <summary>
    /// Gets the state associated with the current advice and with a given kind of <see cref="AdviceParameterAttribute"/>.
    /// </summary>
    /// <typeparam name="T">Kind of  <see cref="AdviceParameterAttribute"/> for which the state should be returned.</typeparam>
    /// <returns>State associated to the current advice and the given kind of <see cref="AdviceParameterAttribute"/>.</returns>
    public object GetState<T>() 
        where T : AdviceParameterAttribute
    {
        object value;
        this.state.TryGetValue(typeof (T), out value);
        return value;
    }

    /// <summary>
    /// Invokes <see cref="AdviceParameterBinding.EmitLoadParameter"/> method on all parameters of the given advice.
    /// </summary>
    public void EmitParameterLoads(AdviceInfo adviceInfo, AdviceParameterBindingEmitContext context)
    {
        
        if (adviceInfo != null && adviceInfo.HasParameter)
        {
            // Iterate over the list of advice parameters.
            foreach ( AdviceParameterBinding parameterBinding in adviceInfo.GetParameters() )
            {
                if (parameterBinding != null)
                {
                    
                    object parameterState = null;
                    if (this.state != null)
                    {
                        this.state.TryGetValue( parameterBinding.Attribute.GetType(), out parameterState );
                    }

                    context.State = parameterState;
                    parameterBinding.EmitLoadParameter( ref context );
                }
            }
        }
    }
}
