/*
 * Attaches a disposal advice to an advisable collection or dictionary, and picks which one by
 * testing the object's runtime type. The generic advice factory is closed over the element types
 * read from the object and fetched from SingletonManager. It is then given the
 * throwObjectDisposedException flag, and the bool that Advise returns goes back to the caller.
 */
using System;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Makes advisable collections and dictionaries disposable: disposing them disposes their items.
    /// </summary>
    internal static class DisposableServices
    {
        public static bool Advice( object obj, bool throwObjectDisposedException )
        {
            switch ( obj )
            {
                // Cases are tested in order, so an object that is both an advisable collection and
                // an advisable dictionary gets the collection advice.
                case IDynamicallyAdvisableCollection collection:
                {
                    // The factory type is known only at run time, so it is built by reflection:
                    // for an ItemType of string it is DisposableCollectionAdvice<string>.Factory.
                    var factory = (ICollectionDynamicAdviceFactory<bool>) SingletonManager.GetInstance(
                        typeof(DisposableCollectionAdvice<>.Factory).MakeGenericType( collection.ItemType ) );

                    return collection.Advise( typeof(DisposableCollectionAdvice<>), _ => factory.Create( collection, throwObjectDisposedException ) );
                }

                case IDynamicallyAdvisableDictionary dictionary:
                {
                    var factory = (IDictionaryDynamicAdviceFactory<bool>) SingletonManager.GetInstance(
                        typeof(DisposableDictionaryAdvice<,>.Factory).MakeGenericType( dictionary.KeyType, dictionary.ValueType ) );

                    return dictionary.Advise( typeof(DisposableDictionaryAdvice<,>), _ => factory.Create( dictionary, throwObjectDisposedException ) );
                }

                // Any object that is neither an advisable collection nor an advisable dictionary
                // ends here, null included.
                default:
                    throw new ArgumentOutOfRangeException( nameof(obj), "The object does not implement IDisposable and is not an AdvisableCollection or AdvisableDictionary." );
            }
        }
    }
}
