/*
 * Attaches freezable advice to a dynamically advisable collection, dictionary or hash set. The
 * entry point picks an overload by runtime interface. Each overload fetches a shared factory for
 * FreezableAdvice closed over the element type. It then registers, keyed by the open generic type,
 * a callback that builds the advice, and returns the collection's own Advise result unchanged.
 */
using System;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;

namespace PostSharp.Patterns.Threading;

internal static class FreezableServices
{
    /// <summary>
    /// The interfaces are tested in a fixed order: collection, then dictionary, then hash set. An
    /// object implementing several is handled by the first match, and anything else throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static bool Advice(object obj)
    {
        if (obj is IDynamicallyAdvisableCollection collection)
        {
            return Advice(collection);
        }
        else if (obj is IDynamicallyAdvisableDictionary dictionary)
        {
            return Advice(dictionary);
        }
        else if (obj is IDynamicallyAdvisableHashSet hashSet)
        {
            return Advice(hashSet);
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(obj),
                "The object does not implement IFreezable and is not an AdvisableCollection or AdvisableDictionary.");
        }
    }

    private static bool Advice(IDynamicallyAdvisableCollection dynamicallyAdvisable)
    {
        // For an item type of string, the closed type is FreezableAdvice<string>.Factory, fetched
        // as a singleton and viewed through the object-typed factory interface.
        var factory =
            (ICollectionDynamicAdviceFactory<object>)SingletonManager.GetInstance(
                typeof(FreezableAdvice<>.Factory).MakeGenericType(dynamicallyAdvisable.ItemType));

        return dynamicallyAdvisable.Advise(typeof(FreezableAdvice<>),
            _ => factory.Create(dynamicallyAdvisable, null));
    }

    private static bool Advice(IDynamicallyAdvisableHashSet dynamicallyAdvisable)
    {
        var factory =
            (IHashSetDynamicAdviceFactory<object>)SingletonManager.GetInstance(
                typeof(FreezableAdvice<>.Factory).MakeGenericType(dynamicallyAdvisable.ItemType));


        return dynamicallyAdvisable.Advise(typeof(FreezableAdvice<>),
            _ => factory.Create(dynamicallyAdvisable, null));
    }

    private static bool Advice(IDynamicallyAdvisableDictionary dynamicallyAdvisable)
    {
        // Dictionaries close the generic type over their value type, not their key type.
        var factory =
            (IDictionaryDynamicAdviceFactory<object>)SingletonManager.GetInstance(
                typeof(FreezableAdvice<>.Factory).MakeGenericType(dynamicallyAdvisable.ValueType));

        return dynamicallyAdvisable.Advise(typeof(FreezableAdvice<>),
            _ => factory.Create(dynamicallyAdvisable, null));
    }
}
