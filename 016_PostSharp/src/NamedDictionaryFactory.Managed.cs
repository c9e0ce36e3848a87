/*
 * Builds string-keyed dictionaries of named objects, returning NamedDictionary instances both
 * through the base factory's CreateDictionaryImpl hook and through the explicit ICollectionFactory
 * members. Each dictionary gets the comparer the factory was built with; SharedFactory takes it
 * from NameComparers.hlp.
 */
using System.Collections.Generic;
using PostSharp.Sdk.Collections;

internal class NamedDictionaryFactory<T> : DictionaryFactory<string, T>, ICollectionFactory<T> where T : class, INamed
{
    public static readonly NamedDictionaryFactory<T> SharedFactory = new NamedDictionaryFactory<T>();
    
    NamedDictionaryFactory()
        : this(NameComparers.hlp)
    { }

    public NamedDictionaryFactory( IEqualityComparer<string> comparer )
        : base( comparer )
    { }

    /// <summary>
    /// Overriding this hook also redirects the inherited CreateDictionary and CreateCollection
    /// methods, so every path out of the base class yields a NamedDictionary.
    /// </summary>
    protected override Dictionary<string, T> CreateDictionaryImpl( int capacity )
    { 
        return new NamedDictionary<T>(capacity, this.Comparer);
    }
    
    ICollection<T> ICollectionFactory<T>.CreateCollection()
    {
        // The parameterless form asks for capacity 0, like the base class's parameterless
        // creators.
        return new NamedDictionary<T>(0, this.Comparer);
    }

    ICollection<T> ICollectionFactory<T>.CreateCollection( int capacity )
    {
        return new NamedDictionary<T>(capacity, this.Comparer);
    }
            
    void ICollectionFactory<T>.EnsureCapacity(ICollection<T> collection, int capacity)
    {
    }
}
