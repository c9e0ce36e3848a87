/*
 * Holds one ILocalStorage reference in a public, writable field.
 */
using PostSharp.Sdk.AspectInfrastructure;

internal class LocalStorageHolder
{
    public ILocalStorage LocalStorage;
}
