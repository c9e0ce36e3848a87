/*
 * Non-generic base for element collections; its internal remove and add hooks let Move transfer an
 * element from one collection to another.
 */
namespace PostSharp.Sdk.CodeModel.Collections;

/// <summary>
/// An abstract class from which all specialized <see cref="Element"/> collections derive.
/// </summary>
[System.Diagnostics.DebuggerTypeProxy(typeof(PostSharp.Sdk.Collections.CollectionDebuggerTypeProxy<>))]
public abstract class ElementCollection
{

    internal abstract void InternalRemove(Element item, bool moving);

    internal abstract void InternalAdd(Element item, bool moving);

    internal ElementCollection()
    {
    }

    public static void Move(Element item, ElementCollection oldCollection, ElementCollection newCollection)
    {
        // Both calls pass true for moving; removal comes before adding, and the element's cache is
        // cleared last.
        oldCollection.InternalRemove(item, true);
        newCollection.InternalAdd(item, true);
        item.ClearCache();
    }

}
