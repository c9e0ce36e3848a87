using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// Load state of a child collection: a collection that loads no items lazily stays in the first state.
    /// </summary>
    internal enum ElementCollectionState : byte
    {
        PostponeLazyLoading,
        WaitForLazyLoading
    }

    /// <summary>
    /// Receives the change of a property that keys an element in its collection (its name or its ordinal).
    /// </summary>
    internal interface IElementKeyChangeSink
    {
        void OnItemKeyChanged( Element item, object oldKey );
    }

    public abstract partial class ElementCollection<T> : IElementKeyChangeSink
    {
        void IElementKeyChangeSink.OnItemKeyChanged( Element element, object oldKey )
        {
            T item = (T) element;
            switch ( this.GetItems( true ) )
            {
                case IndexedCollection<T> indexed when oldKey is string name:
                    indexed.OnItemKeyChanged( item, name );
                    break;

                case IndexedCollection<T> indexed when oldKey is int ordinal:
                    indexed.OnItemKeyChanged( item, ordinal );
                    break;

                case IIndex<string, T> byName when oldKey is string name:
                    if ( byName.Remove( item, name ) )
                        byName.Add( item );
                    break;

                case IIndex<int, T> byOrdinal when oldKey is int ordinal:
                    if ( byOrdinal.Remove( item, ordinal ) )
                        byOrdinal.Add( item );
                    break;
            }
        }
    }
}
