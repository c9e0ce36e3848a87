/*
 * Raises the ancestor-changed, parent-changed and child attach or detach notifications of an
 * aggregatable object.
 */
namespace PostSharp.Patterns.Model
{
    internal interface IAggregatableEventRaiser
    {
        void OnAncestorChanged( AncestorChangedEventArgs args );

        void OnParentChanged();

        void OnChildAttached( object child, ChildInfo childInfo );

        void OnChildDetached( object child, ChildInfo childInfo );
    }
}
