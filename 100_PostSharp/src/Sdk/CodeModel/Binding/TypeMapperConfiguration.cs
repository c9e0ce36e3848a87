/*
 * Holds the type binding policies for one binding context configuration; TypeMapper copies them
 * and sorts them by priority when constructed.
 */
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Binding;

public class TypeMapperConfiguration
{
    public List<ITypeBindingPolicy> Policies { get; } = new List<ITypeBindingPolicy>();

    internal TypeMapperConfiguration( BindingContextConfiguration parent)
    {
        this.Parent = parent;
    }

    public BindingContextConfiguration Parent { get; }
}
