/*
 * Value key that combines binding options with optional generic type and method argument arrays,
 * for use in hashed lookups. Equals and GetHashCode both go through ReflectionTypeComparer, so
 * equal keys produce equal hashes.
 */
using System;
using PostSharp.Sdk.CodeModel;

internal struct BindingKey : IEquatable<BindingKey>
{
    private readonly BindingOptions bindingOptions;
    private readonly Type[] typeArguments;
    private readonly Type[] methodArguments;

    public Type[] GetTypeArguments()
    {
        return this.typeArguments;
    }

    public Type[] GetMethodArguments()
    {
        return this.methodArguments;
    }

    public BindingOptions GetBindingOptions()
    {
        return this.bindingOptions;
    }

    /// <summary>
    /// Both argument arrays stay null, and the getters pass that null to the comparer in Equals and
    /// GetHashCode.
    /// </summary>
    public BindingKey( BindingOptions bindingOptions )
    {
        this.bindingOptions = bindingOptions;
        this.methodArguments = null;
        this.typeArguments = null;
    }

    public BindingKey( BindingOptions bindingOptions, GenericMap genericMap, Type[] inputGenericTypeArguments, Type[] inputGenericMethodArguments )
    {
        this.bindingOptions = bindingOptions;
        // The arrays are stored by reference, not copied, so changing them after construction
        // changes this key's equality and hash.
        this.typeArguments = inputGenericTypeArguments;
        this.methodArguments = inputGenericMethodArguments;
    }

    public override bool Equals( object obj )
    {
        if ( !(obj is BindingKey) )
            return false;
        else
            return this.Equals( (BindingKey) obj );
    }

    public bool Equals( BindingKey other )
    {
        // Options are compared first, so a mismatch returns before the element-wise array
        // comparisons.
        return other.bindingOptions == this.bindingOptions
               && PostSharp.Reflection.ReflectionTypeComparer.GetInstance().Equals( this.GetTypeArguments(), other.GetTypeArguments() )
               && PostSharp.Reflection.ReflectionTypeComparer.GetInstance().Equals( this.GetMethodArguments(), other.GetMethodArguments() );
    }

    public override int GetHashCode()
    {
        // Starts from the options' integer value and folds in each array's comparer hash, in the
        // same order Equals checks them.
        int value = (int) this.bindingOptions;
        HashCombiner.Combine( ref value, PostSharp.Reflection.ReflectionTypeComparer.GetInstance().GetHashCode( this.GetTypeArguments() ) );
        HashCombiner.Combine( ref value, PostSharp.Reflection.ReflectionTypeComparer.GetInstance().GetHashCode( this.GetMethodArguments() ) );
        return value;
    }
}
